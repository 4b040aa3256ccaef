/*
 * Defines the abstract platform SDK interface that the rest of the game calls through
 * MuInterface.Instance, which builds the concrete object with MuInterfaceMobile.Create on first
 * access. Native results arrive through MUCallback, which invokes the login and translate
 * delegates held here. Subclasses fill the protected configuration fields that the read-only
 * properties expose. The other members are abstract operations for login, payment, push, memory,
 * audio, resource update and device queries. The plain classes at the end carry login,
 * translation, role and purchase data between these calls.
 */
using System;
using System.IO;
using UnityEngine;
using Framework;

public abstract class MuInterface
{

	/// <summary>
	/// LoginALSATROHandler and LoginALSATROSucHandler share a signature but are distinct delegate
	/// types, so one cannot be assigned where the other is expected.
	/// </summary>
	public delegate void LoginALSATROHandler (LoginInfo data);

	public delegate void LoginALSATROSucHandler (LoginInfo data);

	public delegate void LoginServerSuc (LoginInfo data);

	public delegate void LogoutHandler ();

	public delegate void TranslateHandler (TranslateInfo data);

	/// <summary>
	/// MUCallback.OnAndroidLoginSuc invokes this after parsing a login payload, and
	/// BindLoginSucListener adds to it.
	/// </summary>
	public LoginALSATROSucHandler OnAndroidLoginSuc;

	/// <summary>
	/// Invoked by MUCallback.OnTranslateResult; when it is null, the translation result is dropped.
	/// </summary>
	public TranslateHandler OnTranslateHandler;



	public LoginALSATROSucHandler OnIOSSZXKLoginSuc;



	public LoginServerSuc OnLoginServerSuc;



	public LogoutHandler OnLogout;

	/// <summary>
	/// Created lazily by Instance, or replaced through ResetInstanceForTests.
	/// </summary>
	private static MuInterface _instance;

	/// <summary>
	/// Configuration state that subclasses fill. Fields without an initializer start at false, 0 or
	/// null, while _ChannelID starts empty and _ISFormal starts at 1.
	/// </summary>
	protected int _PlatorID;

	protected string _DomainName;

	/// <summary>
	/// Unlike the other configuration fields, this one is public, so outside code can set it as
	/// well as read it through PlatorSplit.
	/// </summary>
	public string _PlatorSplit;

	protected bool _HaveSwitchAccount=false;

	protected bool _HaveBindPhone;

	/// <summary>
	/// 是否有实名验证接口
	/// </summary>
	protected bool _HaveBindIDCard;

	protected string _ServerList;

	protected int _VipOpenLevel;

    protected string _VipService;

    protected string _AuditionIP;

    protected bool _needVerification = false;


    protected bool _openVoice = false;
    //海外添加
    protected bool _haveFeedbackFun= false;

    protected bool _haveSlientLogin;

    //海外添加
    protected int _ISFormal = 1;

    protected string _ChannelID = "";

	/// <summary>
	/// Protected, so only subclasses can construct an instance.
	/// </summary>
	protected MuInterface()
	{
    }

    public static MuInterface Instance
	{
		get
		{
			// Once set, the same object is returned until ResetInstanceForTests changes it.
			if (MuInterface._instance == null)
			{
                // MuInterfaceMobile.Create decides which concrete platform object is used.
                _instance = MuInterfaceMobile.Create();
			}
			return MuInterface._instance;
		}
	}

    /// <summary>
    /// Passing null, the default, makes the next Instance access call MuInterfaceMobile.Create
    /// again.
    /// </summary>
    internal static void ResetInstanceForTests(MuInterface replacement = null)
    {
        MuInterface._instance = replacement;
    }

    public static bool IsPlayStoreBuild  { get { return PlayReview.IsStoreBuild; } }                                 // flag de build Play Store

    public static string SocialLoginMode(string provider) { return SocialLogin.Mode(provider); }                     // o que esta plataforma tem

    /// <summary>
    /// A provider counts as supported when SocialLogin.Mode returns anything other than the empty
    /// string for it.
    /// </summary>
    public static bool SupportsGoogleLogin { get { return SocialLoginMode("google") != ""; } }
    public static bool SupportsAppleLogin  { get { return SocialLoginMode("apple")  != ""; } }

    /// <summary>
    /// The base passes onResult to SocialLogin.Unavailable instead of signing in.
    /// </summary>
    public virtual void SocialSignIn(string provider, string nonce, string clientId, System.Action<string> onResult)
    {
        SocialLogin.Unavailable(provider, onResult, "plataforma sem login social");
    }                                                                                                                // default: indisponivel (seguro)

	public void BindTranslateSucListener(TranslateHandler handler)
	{
		
		// Delegate.Combine appends the handler, so binding the same handler twice makes it run
		// twice per result.
		OnTranslateHandler = OnTranslateHandler == null ? handler : (TranslateHandler)Delegate.Combine (OnTranslateHandler, handler);

  
	}

	/// <summary>
	/// Clears every bound handler, not just one.
	/// </summary>
	public void RemoveTranslateSucListener()
	{
		if (OnTranslateHandler != null)
		{
			OnTranslateHandler = null;
		}
	}

	public void BindLoginSucListener (LoginALSATROSucHandler handler)
	{
		// Same appending rule as translate listeners: each bind adds another invocation to
		// OnAndroidLoginSuc.
		OnAndroidLoginSuc = OnAndroidLoginSuc == null ? handler : (LoginALSATROSucHandler)Delegate.Combine (OnAndroidLoginSuc, handler);
	}

	/// <summary>
	/// Drops all login handlers at once, including any assigned directly to the public field.
	/// </summary>
	public void RemoveLoginSucListener ()
	{
		if (OnAndroidLoginSuc != null) {
			OnAndroidLoginSuc = null;
		}
	}


    public abstract void GetAppConfig();

    public abstract void Login();

    public abstract void SlientLogin();

    public abstract void Login(string info);

    public abstract void LoginServer(string url);

    public abstract void ChangeAccount();

    public abstract void LogoutAccount();

	public abstract void fbShareBtnClick();

	public abstract void fbLikeBtnClick();

	public abstract void appReviewBtnClick();

	public abstract void showSurveyBtnClick();

    public abstract void Logout();

    public abstract void SubmitGameData(ExtraGameData data);

    public abstract void SubmitDotData(string dotData);

    public abstract void SubmitBuyData(BuyItemInfo data);

    /// <summary>
    /// Returns its argument unchanged, and because it is not virtual, subclasses cannot override
    /// it.
    /// </summary>
    public PyParams reqOder(PyParams data)
    {
        return data;
    }

    
    /// <summary>
    /// Generic and string overloads sit side by side, and each subclass decides which T it can
    /// supply.
    /// </summary>
    public abstract T GetVersion<T>();

    public abstract string GetVersion();

    /// <summary>
    /// MUCallback.OnRoleMeOnLineTime calls this with the time read from Lua, or with 0 when Lua
    /// returned nothing.
    /// </summary>
    public abstract void RoleMeOnLineTime(float time);

    public abstract void Py(PyParams data);

    public abstract void EnterGame(string roleName, int server);

    public abstract void CreateRole(string roleName, int server);

    public abstract void OnUpdate(string url, string version);

    public abstract T GetServerConfigData<T>();

    public abstract string GetServerConfigData();

    public abstract string GetServerVersionURL();

    public abstract void VerificationPlayerInfo(string host);

    public abstract bool UnZipState();

    public abstract int ResourcesDecompressed();

    public abstract void CopyFile(string sourcePath, string targetPath);

    public abstract string GetAndroidID();

    //平台参考
    public abstract string GetPlatorID();

    public abstract string GetChannelID();

    /**** 重启 ***/
    public abstract void RestartApplication();

    public abstract void BindPhone();

    public abstract string GetPhoneType();

    //是否需要解压
    public abstract bool NeedUnZip();

    //解压文件名的格式
    public abstract string UnZipFileNameFormat();
    
    //解压文件的数量
    public abstract int UnZipFileCount();
    
    //解压进度显示的文本格式
    public abstract string UnZipProgressTextFormat();
    
    //解压失败,出错弹框提示文本
    public abstract string UnZipErrorTipText();

    public abstract bool NeedMapping();

    public abstract string MappingFileName();

    public abstract void SendToken(string token);

    public abstract string GetPushClientid();

    public abstract bool SetPushTags(string tag);

    public abstract void turnOffPush();

    public abstract void turnOnPush();

    public abstract bool GetPushTurnedOnState();

    public abstract string GetDeviceId();

    public abstract string GetDefaultPackageName();

    //获取玩家的真实包名
    public abstract string GetPackageName();

    public abstract int GetBattery();

    public abstract string getSystemLanguage();

    public abstract string getSystemVersion();

    public abstract string getSystemModel();

    public abstract string getDeviceBrand();

    /**
     * 系统当前可用内存
     *
     * @return
     */
    public abstract long systemAvaialbeMemorySize();

    /**
     * 系统当前 和 app 内存信息
     *
     * @return
     */
    public abstract long getProcessMemoryInfo();

    /**
     * 系统告诉app的 最大临界值
     * 取 和 程序保护的阈值
     * @return
     */
    public abstract long getMemoryThreshold();

    /**
     * 系统状态是否为低内存状态
     *
     * @return
     */
    public abstract bool getIsLowMemoryState();

    /**
     * 是否允许内存清理定时任务读取开关
     *
     * @return
     */
    public abstract bool getisScheduleOpen();

    /**
     * 获取剩余 内存数 用于内存保护
     *
     * @return
     */
    public abstract long getMemoryLimitResidue();

    /**
     * 清理内存
     */
    public abstract void clearAppMemory();

    public abstract bool isExitFunction(string function);

    //初始化语音
    public abstract void initAudioCneter(int maxStreams);

    //加载语音到内存返回 soundId
    public abstract int loadAudio(string name);

    //释放语音
    public abstract void unloadAudio(int soundId);

    //使用语音包播放
    public abstract void playAudio(int soundId, int volume);

    public abstract void Transferred(string uid);

    // 复制文本到设备剪切板
    public abstract void CopyTextToDevice(string text);

    public abstract void ShowALSATROCenter();
    //语音聊天需要的麦克风权限（request==true 时含系统弹窗）。
    public abstract bool CheckVoicePermission(bool request);

    public abstract string[] GetInstalledApps();

    // 预留
    public abstract int OpenVerifyFunc();

    public abstract EVerifiedStatus GetVerifiedStatus();

    public abstract void CallSDKUserAgreement();

    public abstract void AccountCancellation();

    public abstract string GetAPPName();

    public abstract int GetIsSpecialLoad();

    public abstract void HideView();

    public abstract string GetVersionConfig();

    public abstract string GetResUpdateUrl();

    public abstract string GetServerResVersion();

    public abstract string GetLocalResVersion();

    public abstract string GetInstallResVersion();

    public abstract bool IsSDKDevelopApk();

    public abstract void ResUpdateSuccess(string version);

    public abstract bool IsExternalNet();

    public abstract bool IsSdk();

    public abstract string GetPid();

    public abstract bool IsNeedRuntimeUpdate();

    public abstract string GetHotUpdateConfigUrl();

    public abstract bool GetDebugState();

    public abstract void HelpService(ExtraGameData data);

    public abstract void showUserAgrement();
    public abstract void GetSession();

    public abstract void GetTranslateResult(string context);

    public abstract void showCustomerService();
    public abstract void discordBtnClick();

    /// <summary>
    /// The properties below are read-only views of the protected fields, so only subclasses can
    /// change these values.
    /// </summary>
    public int PlatorID
    {
        get
        {
            return this._PlatorID;
        }
    }



    public string DomainName
    {
        get
        {
            return this._DomainName;
        }
    }


		public string PlatorSplit
		{
			get
			{
				return this._PlatorSplit;
			}
		}

    public bool HaveSwitchAccount
    {
        get
        {
            return this._HaveSwitchAccount;
        }
    }



    public bool HaveBindPhone
    {
        get
        {
            return this._HaveBindPhone;
        }
    }

    /// <summary>
    /// 是否有实名验证接口
    /// </summary>
    public bool HaveBindIDCard
    {
        get
        {
            return this._HaveBindIDCard;
        }
    }



    public string ServerList
    {
        get
        {
            return this._ServerList;
        }
    }



    public int VIPOpenLevel
    {
        get
        {
            return this._VipOpenLevel;
        }
    }



    public string VipService
    {
        get
        {


            return this._VipService;
        }
    }



    public string AuditionIP
    {
        get
        {
            return this._AuditionIP;
        }
    }



    public bool NeedVerification
    {
        get
        {
            return this._needVerification;
        }
    }



    public bool OpenVoice
    {
        get
        {
            return _openVoice;
        }
    }



    public bool HaveFeedbackFun
    {
        get
        {
            return _haveFeedbackFun;
        }
    }



    public bool HaveSlientLogin
    {
        get
        {
            return _haveSlientLogin;
        }
    }




    /// <summary>
    /// Stays 1 unless a subclass assigns _ISFormal.
    /// </summary>
    public int IsFormal
    {
        get
        {
            return this._ISFormal;
        }
    }



    /// <summary>
    /// Starts as an empty string rather than null, unlike the other string settings.
    /// </summary>
    public string ChannelID
    {
        get
        {


            return this._ChannelID;
        }
    }
}


/// <summary>
/// Holds a role's name, district and server id, and every property is freely settable.
/// </summary>
public class RoleData
{
    public string roleName { get; set; }

    public int district { get; set; }

    public int server { get; set; }

	public RoleData()
	{
	}
}


/// <summary>
/// Filled by MUCallback.GetLoginInfo. Every field is a string, even where the JSON value was a
/// number, and fields missing from the payload stay null.
/// </summary>
public class LoginInfo
{
    public string userId { get; set; }

    public string name { get; set; }

    public string token { get; set; }

    public string ext { get; set; }

    /// <summary>
    /// Set from the JSON key "type".
    /// </summary>
    public string loginType { get; set; }
    
    public string time { get; set; }

    public string pid { get; set; }

    public string gid { get; set; }

    public string opName { get; set; }

	public LoginInfo()
	{
	}
}

/// <summary>
/// Filled by MUCallback.GetTranslateInfo with invariant-culture strings; keys missing from the
/// payload leave their field null.
/// </summary>
public class TranslateInfo
{
    public string index { get; set; }
    public string translateLanguage { get; set; }
    public string sourceLanguage { get; set; }

}

/// <summary>
/// Purchase details passed to SubmitBuyData; the counts are int and roleID is long.
/// </summary>
public class BuyItemInfo
{
    //角色充值钻石数量
    public int coinCount { get; set; }

    //角色绑定钻石数量
    public int bindCoinCount { get; set; }

    //角色剩余钻石数量
    public int reminCoinCount { get; set; }

    //角色剩余绑定钻石数量
    public int reminBindCounCount { get; set; }

    //购买物品数量
    public int buyItemCount { get; set; }

    //物品名称
    public string itemName { get; set; }

    //物品描述
    public string itemDesc { get; set; }

    //角色id
    public long roleID { get; set; }

    //角色名称
    public string roleName { get; set; }

    //服务器id
    public int serverID { get; set; }
}
