/*
 * Two host contracts: one supplies versions, update URLs, language and free memory, and also
 * offers clipboard and callback-based login calls; the other reports the installed resource
 * version.
 */
using System;

public interface IPCPlatformHost
{
    string PackageVersion { get; }
    string GetVersionConfig();
    string GetHotUpdateConfigUrl();
    string GetResUpdateUrl();
    string GetServerResVersion();
    string GetLocalResVersion();
    void ResUpdateSuccess(string version);
    string GetSystemLanguage();
    void CopyText(string text);
    void RequestLogin(Action<string> onSdkLoginJson);
    long GetSystemAvailableMemory();
}

public interface IPCPlatformInstallVersion
{
    string GetInstallResVersion();
}
