/*
 * Holds resource-platform settings as public fields that the interface getters return unchanged;
 * the one method that changes them is ResUpdateSuccess.
 */
using System.Collections.Generic;

namespace Framework
{
    public sealed class ConfigResPlatform : IResPlatform
    {
        public string resUpdateUrl = "";
        public string localResVersion = "1.1.129.0";
        public string installResVersion = "1.1.129.0";
        public bool sdkDevelopApk = true;
        public bool needRuntimeUpdate;
        public string hotUpdateConfigUrl = "";

        public readonly List<string> resUpdateSuccess = new List<string>();

        public string GetResUpdateUrl() => resUpdateUrl;

        public string GetLocalResVersion() => localResVersion;

        public string GetInstallResVersion() => installResVersion;

        public bool IsSDKDevelopApk() => sdkDevelopApk;

        public void ResUpdateSuccess(string version)
        {
            resUpdateSuccess.Add(version);
            localResVersion = version + ".0";
        }

        public bool IsNeedRuntimeUpdate() => needRuntimeUpdate;

        public string GetHotUpdateConfigUrl() => hotUpdateConfigUrl;
    }
}
