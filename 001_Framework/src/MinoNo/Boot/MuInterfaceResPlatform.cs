using Framework;

namespace MinoNo.Boot
{
    /// <summary>Adaptador concreto de IResPlatform para o jogo: delega, 1:1, a
    /// MuInterface.Instance.</summary>
    public sealed class MuInterfaceResPlatform : IResPlatform
    {
        /// <summary>
        /// MuInterface.Instance is read on every call, so it must exist before any method here is
        /// used.
        /// </summary>
        public string GetResUpdateUrl() => MuInterface.Instance.GetResUpdateUrl();
        public string GetLocalResVersion() => MuInterface.Instance.GetLocalResVersion();
        public string GetInstallResVersion() => MuInterface.Instance.GetInstallResVersion();
        public bool IsSDKDevelopApk() => MuInterface.Instance.IsSDKDevelopApk();
        public void ResUpdateSuccess(string version) => MuInterface.Instance.ResUpdateSuccess(version);
        public bool IsNeedRuntimeUpdate() => MuInterface.Instance.IsNeedRuntimeUpdate();
        public string GetHotUpdateConfigUrl() => MuInterface.Instance.GetHotUpdateConfigUrl();
    }
}
