/*
 * Supplies the desktop player's MuInterface: MuInterfaceMobile.Create returns a MuInterfacePC,
 * whose members either do nothing and return fixed defaults, read Unity's Application and
 * SystemInfo, or forward to the static IPCPlatformHost when one is set. Each host-backed member
 * tests host for null on every call, so assigning or clearing it takes effect at once. Purchases
 * go to PlayBilling, social sign-in to SocialLogin, and the native sound pool becomes an
 * id-to-path table played through an AudioManager group.
 */
using System;
using System.Globalization;
using Framework;
using UnityEngine;

/// <summary>Escolhe a MuInterface da plataforma; neste player (desktop) e a MuInterfacePC.</summary>
public static class MuInterfaceMobile
{
    /// <summary>
    /// Returns a new instance on each call; a caller that needs one shared interface has to keep
    /// the result itself.
    /// </summary>
    public static MuInterface Create()
    {
        return new MuInterfacePC();
    }
}

/// <summary>
/// MuInterface do PC: sem SDK nativo. O que o IPCPlatformHost conhece (laboratorio, producao) vai
/// para o host; sem host (modo padrao) responde o comportamento do PC.
/// </summary>
public class MuInterfacePC : MuInterface
{
    /// <summary>
    /// Null means the plain PC behaviour. It is read on every call and never cached, so assigning
    /// it later still redirects all host-backed members.
    /// </summary>
    public static IPCPlatformHost host;

    /// <summary>
    /// Host value first, else Application.version; the resource-version fallbacks below append
    /// ".0", so a package version 1.4.2 reads as 1.4.2.0.
    /// </summary>
    string PackageVersion { get { return host != null ? host.PackageVersion : Application.version; } }

    public override void GetAppConfig() { }

    /// <summary>
    /// Without a host only a warning is logged and no login callback fires; ProdHost's RequestLogin
    /// only logs as well, so with that host the callback given here is not called either.
    /// </summary>
    public override void Login()
    {
        // A identidade volta pelo caminho nativo: MUCallback -> ouvintes do BindLoginSucListener.
        if (host != null) host.RequestLogin(json => MUCallback.InitCallback().OnAndroidLoginSuc(json));
        else Debug.LogWarning("MuInterfacePC.Login: sem host de plataforma, nao ha login");
    }

    public override void SlientLogin() { }
    public override void Login(string info) { }
    public override void LoginServer(string url) { }
    public override void ChangeAccount() { }
    public override void LogoutAccount() { }
    public override void fbShareBtnClick() { }
    public override void fbLikeBtnClick() { }
    public override void appReviewBtnClick() { PlayReview.TryLaunch(); }
    public override void showSurveyBtnClick() { }
    public override void Logout() { }
    public override void SubmitGameData(ExtraGameData data) { }
    public override void SubmitDotData(string dotData) { }
    public override void SubmitBuyData(BuyItemInfo data) { }

    public override T GetVersion<T>()
    {
        // Converts the version string with the invariant culture: T=string returns it unchanged,
        // T=int works only for a plain number such as "7", and a dotted version like "1.4.2" makes
        // the int conversion throw FormatException.
        return (T)Convert.ChangeType(GetVersion(), typeof(T), CultureInfo.InvariantCulture);
    }

    public override string GetVersion() { return PackageVersion; }
    public override void RoleMeOnLineTime(float time) { }

    // Compra: so a loja da Play (PlayBilling) atende; sem ela o pedido e recusado, sem credito.
    public override void Py(PyParams data)
    {
        if (!PlayBilling.TryHandle(data))
            Debug.LogWarning("MuInterfacePC.Py: compra indisponivel nesta plataforma (sem loja); pedido recusado");
    }

    public override void SocialSignIn(string provider, string nonce, string clientId, Action<string> onResult)
    {
        SocialLogin.SignIn(provider, nonce, clientId, onResult);
    }

    public override void EnterGame(string roleName, int server) { }
    public override void CreateRole(string roleName, int server) { }
    public override void OnUpdate(string url, string version) { }

    public override T GetServerConfigData<T>()
    {
        // Same invariant-culture conversion as GetVersion<T>, applied to the version config text
        // that the host returns.
        return (T)Convert.ChangeType(GetServerConfigData(), typeof(T), CultureInfo.InvariantCulture);
    }

    public override string GetServerConfigData() { return GetVersionConfig(); }
    public override string GetServerVersionURL() { return GetHotUpdateConfigUrl(); }
    public override void VerificationPlayerInfo(string host) { }
    public override bool UnZipState() { return true; }
    public override int ResourcesDecompressed() { return 0; }
    public override void CopyFile(string sourcePath, string targetPath) { FileEx.Copy(sourcePath, targetPath); }
    public override string GetAndroidID() { return ""; }
    public override string GetPlatorID() { return _PlatorID.ToString(CultureInfo.InvariantCulture); }
    public override string GetChannelID() { return _ChannelID; }
    public override void RestartApplication() { }
    public override void BindPhone() { }
    public override string GetPhoneType() { return SystemInfo.deviceModel; }
    public override bool NeedUnZip() { return false; }
    public override string UnZipFileNameFormat() { return ""; }
    public override int UnZipFileCount() { return 0; }
    public override string UnZipProgressTextFormat() { return ""; }
    public override string UnZipErrorTipText() { return ""; }
    public override bool NeedMapping() { return false; }
    public override string MappingFileName() { return ""; }
    public override void SendToken(string token) { }
    public override string GetPushClientid() { return ""; }
    public override bool SetPushTags(string tag) { return false; }
    public override void turnOffPush() { }
    public override void turnOnPush() { }
    public override bool GetPushTurnedOnState() { return false; }
    public override string GetDeviceId() { return SystemInfo.deviceUniqueIdentifier; }
    public override string GetDefaultPackageName() { return Application.identifier; }
    public override string GetPackageName() { return Application.identifier; }
    /// <summary>
    /// Unity reports a negative level when the battery level is unknown, and that is read as full:
    /// -1 gives 100, while 0.37 gives 37 after truncation.
    /// </summary>
    public override int GetBattery() { return SystemInfo.batteryLevel < 0f ? 100 : (int)(SystemInfo.batteryLevel * 100f); }
    public override string getSystemLanguage() { return host != null ? host.GetSystemLanguage() : "en"; }
    public override string getSystemVersion() { return SystemInfo.operatingSystem; }
    public override string getSystemModel() { return SystemInfo.deviceModel; }
    public override string getDeviceBrand() { return "PC"; }
    /// <summary>
    /// Kilobytes either way: the host's value, or SystemMemoryKB read directly when there is no
    /// host.
    /// </summary>
    public override long systemAvaialbeMemorySize() { return host != null ? host.GetSystemAvailableMemory() : MinoNo.Boot.SystemMemoryKB.Available(); }
    /// <summary>
    /// The working set of this process in bytes divided by 1024, so it is in kilobytes like the
    /// memory figures above.
    /// </summary>
    public override long getProcessMemoryInfo() { return System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1024; }
    public override long getMemoryThreshold() { return 0; }
    public override bool getIsLowMemoryState() { return false; }
    public override bool getisScheduleOpen() { return false; }
    public override long getMemoryLimitResidue() { return systemAvaialbeMemorySize(); }
    public override void clearAppMemory() { }
    public override bool isExitFunction(string function) { return false; }
    // O pool de sons nativo nao existe no PC: os sons carregados tocam num grupo proprio do
    // AudioManager (id -1), pelo caminho do recurso; os soundId comecam em 1, como no pool nativo.
    const int AudioCenterGroup = -1;
    /// <summary>
    /// Maps each soundId handed out by loadAudio to the resource path that AudioManager plays.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, string> m_Sounds = new System.Collections.Generic.Dictionary<int, string>();
    /// <summary>
    /// The last id issued; it starts at zero and only grows, so ids are not reused after
    /// unloadAudio.
    /// </summary>
    int m_LastSoundId;
    public override void initAudioCneter(int maxStreams)
    {
        // Creates the group only if it is missing, so repeated calls keep the existing group.
        if (AudioManager.instance.GetGroup(AudioCenterGroup) == null) AudioManager.instance.CreateGroup(AudioCenterGroup, "AudioCenter");
    }
    public override int loadAudio(string name)
    {
        // Incrementing before storing makes the first id 1; loading the same path twice yields two
        // ids for it.
        m_Sounds[++m_LastSoundId] = name;
        return m_LastSoundId;
    }
    public override void unloadAudio(int soundId) { m_Sounds.Remove(soundId); }
    // volume de 0 a 100.
    public override void playAudio(int soundId, int volume)
    {
        string name;
        // Ids not in the table play nothing; a volume of 50 becomes 0.5f and 100 becomes 1f.
        if (m_Sounds.TryGetValue(soundId, out name)) AudioManager.instance.Play(AudioCenterGroup, name, false, volume / 100f);
    }
    public override void Transferred(string uid) { }

    public override void CopyTextToDevice(string text)
    {
        // On the fallback path null text becomes an empty string; with a host, null handling is
        // left to the host.
        if (host != null) host.CopyText(text);
        else GUIUtility.systemCopyBuffer = text ?? "";
    }

    public override void ShowALSATROCenter() { }
    public override bool CheckVoicePermission(bool request) { return true; }
    public override string[] GetInstalledApps() { return new string[0]; }
    public override int OpenVerifyFunc() { return 0; }
    public override EVerifiedStatus GetVerifiedStatus() { return EVerifiedStatus.FuncNotOpen; }
    public override void CallSDKUserAgreement() { }
    public override void AccountCancellation() { }
    public override string GetAPPName() { return Application.productName; }
    public override int GetIsSpecialLoad() { return 0; }
    public override void HideView() { }
    public override string GetVersionConfig() { return host != null ? host.GetVersionConfig() : ""; }
    public override string GetResUpdateUrl() { return host != null ? host.GetResUpdateUrl() : ""; }
    public override string GetServerResVersion() { return host != null ? host.GetServerResVersion() : PackageVersion + ".0"; }
    public override string GetLocalResVersion() { return host != null ? host.GetLocalResVersion() : PackageVersion + ".0"; }

    public override string GetInstallResVersion()
    {
        // The install version sits on a separate optional interface, and a host that implements
        // only IPCPlatformHost gets the PackageVersion + ".0" fallback; ProdHost implements both.
        var install = host as IPCPlatformInstallVersion;
        return install != null ? install.GetInstallResVersion() : PackageVersion + ".0";
    }

    public override bool IsSDKDevelopApk() { return true; }
    /// <summary>
    /// Without a host the reported version is dropped; ProdHost writes it to the file that its
    /// GetLocalResVersion reads back.
    /// </summary>
    public override void ResUpdateSuccess(string version) { if (host != null) host.ResUpdateSuccess(version); }
    public override bool IsExternalNet() { return false; }
    public override bool IsSdk() { return false; }
    public override string GetPid() { return ""; }
    public override bool IsNeedRuntimeUpdate() { return false; }
    public override string GetHotUpdateConfigUrl() { return host != null ? host.GetHotUpdateConfigUrl() : ""; }
    public override bool GetDebugState() { return false; }
    public override void HelpService(ExtraGameData data) { }
    public override void showUserAgrement() { }
    public override void GetSession() { }
    public override void GetTranslateResult(string context) { }
    public override void showCustomerService() { }
    public override void discordBtnClick() { }
}

/// <summary>Pedido de compra montado pelo Lua.</summary>
public class PyParams
{
    public string product_Id { get; set; }
    public string app_Ext1 { get; set; }
    public string game_Role_Id { get; set; }
}

/// <summary>Dados do jogo enviados ao SDK.</summary>
public class ExtraGameData
{
}
