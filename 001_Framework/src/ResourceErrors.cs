/// <summary>
/// String constants for two resource-lookup error messages.
/// </summary>
public static class ResourceErrors
{
    public const string FILE_NOT_EXIST = "file not exist";
    public const string ASSET_NOT_EXIST = "asset not exist";
}
