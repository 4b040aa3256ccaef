namespace Framework
{
    /// <summary>
    /// Where ResourceAsset serves content from. The order matters: BundlesFile treats every mode
    /// below RawData as "files from the package".
    /// </summary>
    public enum ResourceMode
    {
        Editor,
        Package,
        RawData,
        HotUpdate,
    }
}
