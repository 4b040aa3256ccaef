namespace Framework
{
    /// <summary>
    /// What the resource backend and the hot update ask of the platform: the update server, the
    /// resource versions and the SDK's settings. Versions are "future.client.resource[.count]".
    /// </summary>
    public interface IResPlatform
    {
        string GetResUpdateUrl();

        string GetLocalResVersion();

        string GetInstallResVersion();

        bool IsSDKDevelopApk();

        void ResUpdateSuccess(string version);

        bool IsNeedRuntimeUpdate();

        string GetHotUpdateConfigUrl();
    }
}
