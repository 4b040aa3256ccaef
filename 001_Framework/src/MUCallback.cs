/*
 * Receives native platform callbacks as strings and turns them into either Lua event dispatches or
 * calls on MuInterface delegates. One shared instance is made by InitCallback from the swappable
 * componentFactory, and each Lua call goes through luaEnvProvider; ResetForTests restores both
 * defaults. JSON payloads are read with MiniJSON into LoginInfo or TranslateInfo, with formattable
 * values stringified in the invariant culture. Several methods paste their string argument
 * straight into Lua source, so the caller must pass valid Lua expression text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MiniJSON;
using Framework;
using UnityEngine;

public class MUCallback
{
    private static MUCallback instance;
    /// <summary>
    /// InitCallback calls this only while no instance is stored.
    /// </summary>
    public static Func<MUCallback> componentFactory = () => new MUCallback();
    /// <summary>
    /// Supplies the Lua environment on each call rather than caching it, so every callback sees
    /// whatever the provider returns at that moment.
    /// </summary>
    public static Func<MinoNo.Engine.ILuaEnv> luaEnvProvider =
        () => Framework.LuaManager.lua;
    /// <summary>
    /// Only these keys are copied into LoginInfo; any other JSON keys are ignored.
    /// </summary>
    private static readonly string[] s_LoginKeys =
        { "userid", "name", "token", "type", "time", "ext", "pid", "gid", "opName" };
    private static readonly string[] s_TranslateKeys =
        { "index", "translateLanguage", "sourceLanguage" };
    private static object _lock = new object();

    public static MUCallback Instance
    {
        get
        {
            return instance;
        }
    }

    internal static void ResetForTests()
    {
        instance = null;
        componentFactory = () => new MUCallback();
        luaEnvProvider = () => Framework.LuaManager.lua;
    }

    private void Start()
    {
        InitCallback();
    }

    /// <summary>
    /// The lock keeps two concurrent first calls from both running componentFactory; later calls
    /// return the stored instance.
    /// </summary>
    public static MUCallback InitCallback()
    {
        lock (_lock)
        {
            if (MUCallback.instance == null)
            {
                MUCallback.instance = componentFactory();
            }
        }

        return MUCallback.instance;
    }

    private void Update()
    {
    }

    public void OnAndroidInitSuc()
    {
    }
    public void GetChannelId(string channelId)
    {
    }

    /// <summary>
    /// Throws instead of returning null, so callbacks that use it fail with this message when no
    /// Lua environment is available.
    /// </summary>
    static MinoNo.Engine.ILuaEnv Lua()
    {
        MinoNo.Engine.ILuaEnv lua = luaEnvProvider != null ? luaEnvProvider() : null;
        if (lua == null)
            throw new NullReferenceException("MUCallback: LuaManager.lua == null");
        return lua;
    }

    /// <summary>
    /// Does nothing when the payload is null or JSON null. A non-object payload, or a null value
    /// for a known key, throws from GetLoginInfo before any handler runs.
    /// </summary>
    public void OnAndroidLoginSuc(string info)
    {
        LoginInfo loginInfo = GetLoginInfo(info);

        if (loginInfo == null)
            return;
        // Reading Instance here creates the platform interface if none exists yet.
        if (MuInterface.Instance.OnAndroidLoginSuc != null)
        {
            MuInterface.Instance.OnAndroidLoginSuc(loginInfo);
        }
    }

    public void OnAndroidCheckVerify(string info)
    {
        if (info == null)
            return;
        object deserialized = Json.Deserialize(info);
        if (deserialized == null)
            return;
        Dictionary<string, object> obj = deserialized as Dictionary<string, object>;

        string verifyStatus;
        // A JSON value that is not an object throws, while a missing verifyStatus key returns
        // quietly.
        if (obj == null)
            throw new NullReferenceException();
        if (!obj.ContainsKey("verifyStatus"))
            return;
        object value = obj["verifyStatus"];
        if (value == null)
            throw new NullReferenceException();

        verifyStatus = value.ToString();
    }

    public void OnAndroidLogoutAccount()
    {
        // 返回登录界面 则调用 MuCallBackUtility_Leave
        Lua().DoString("MuCallBackUtility.Leave()", "chunk");
    }
    /// <summary>
    /// Returns null for a null or JSON-null payload and throws for a non-object; keys that are
    /// absent leave their property null. For {"userid":123,"type":"guest"} the result has userId
    /// "123" and loginType "guest", and every other field is null.
    /// </summary>
    private LoginInfo GetLoginInfo(string info)
    {
        if(info == null){
            return null;}
        object deserialized = Json.Deserialize(info);
        if(deserialized == null)
            return null;
        Dictionary<string, object> obj = deserialized as Dictionary<string, object>;
        LoginInfo loginInfo = new LoginInfo();
        if (obj == null)
            throw new NullReferenceException("GetLoginInfo: JSON nao e objeto");

        foreach(string key in s_LoginKeys){
            if (obj.ContainsKey(key)){
                object raw = obj[key];
                if (raw == null)
                    throw new NullReferenceException("GetLoginInfo: valor null em '" + key + "'");
                string val = ToStringIl2Cpp(raw);

                switch (key)
                {
                    case "userid":
                        loginInfo.userId = val;
                        break;
                    case "name":
                        loginInfo.name = val;
                        break;
                    case "token":
                        loginInfo.token = val;
                        break;
                    case "type":
                        loginInfo.loginType = val;
                        break;
                    case "time":
                        loginInfo.time = val;
                        break;
                    case "ext":
                        loginInfo.ext = val;
                        break;
                    case "pid":
                        loginInfo.pid = val;
                        break;
                    case "gid":
                        loginInfo.gid = val;
                        break;
                    case "opName":
                        loginInfo.opName = val;
                        break;
                }
            }
        }
        return loginInfo;

    }

    /// <summary>
    /// IFormattable values such as JSON numbers are formatted in the invariant culture, so 1.5
    /// stays "1.5" even where the device culture uses a decimal comma. Other objects use their own
    /// ToString.
    /// </summary>
    static string ToStringIl2Cpp(object v)
    {
        var formattable = v as IFormattable;
        return formattable != null
            ? formattable.ToString(null, CultureInfo.InvariantCulture)
            : v.ToString();
    }

    //Lua 按键退出
    public void OpenGameQuitWnd()
    {
        Lua().DoString("EventManager.Dispatch(Event.CallBack_OpenGameQuit)", "chunk");
    }

    /// <summary>
    /// msg is pasted in as the event argument, so "{a=1}" produces
    /// EventManager.Dispatch(Event.CallBack_ReqPy,{a=1}).
    /// </summary>
    public static void ReqPy(string msg)
    {
        MinoNo.Engine.ILuaEnv lua = luaEnvProvider != null ? luaEnvProvider() : null;
        string script = "EventManager.Dispatch(Event.CallBack_ReqPy," + msg + ")";
        if (lua == null)
            throw new NullReferenceException("MUCallback: LuaManager.lua == null");
        lua.DoString(script, "chunk");
    }

    /// <summary>
    /// 电量通知
    /// </summary>
    /// <param name="data"> {"intLevel",100} 0~100 </param>
    public void ACTION_BATTERY_CHANGED(string data)
    {
        // Any failure, such as a non-integer intLevel or a missing Lua environment, is swallowed
        // here, so the event is simply not dispatched.
        try
        {
            if (data == null)
                return;
            Dictionary<string, object> dic = Json.Deserialize(data) as Dictionary<string, object>;
            if (dic == null)
                return;
            // A payload without intLevel still dispatches, with level 0.
            int level = 0;
            if (dic.ContainsKey("intLevel"))
            {
                object raw = dic["intLevel"];
                if (raw == null)
                    throw new NullReferenceException();
                level = int.Parse(ToStringIl2Cpp(raw), CultureInfo.InvariantCulture);
            }
            MinoNo.Engine.ILuaEnv lua = luaEnvProvider != null ? luaEnvProvider() : null;
            // For {"intLevel":87} the script is
            // EventManager.Dispatch(Event.Main_UpdateBattery,87).
            string script = "EventManager.Dispatch(Event.Main_UpdateBattery," + level.ToString(CultureInfo.InvariantCulture) + ")";
            if (lua == null)
                throw new NullReferenceException();
            lua.DoString(script, "chunk");
        }
        catch(Exception)
        {
        }
    }

      /// <summary>
    /// 屏幕方向通知
    /// </summary>
    /// <param name="orientationStr">1：横屏 2：竖屏</param>
    public void OnScreenOrientation(string orientationStr)
    {
        MinoNo.Engine.ILuaEnv lua = luaEnvProvider != null ? luaEnvProvider() : null;
        // The Lua-side "if Main then" guard skips the dispatch while the Lua global Main is nil or
        // false. orientationStr must itself be a Lua expression such as 1 or 2.
        string script = "if Main then EventManager.Dispatch(Event.CallBack_ScreenOrientation," + orientationStr + ") end";
        if (lua == null)
            throw new NullReferenceException();
        lua.DoString(script, "chunk");
    }

    public void OnClearAppMemorySuc()
    {
        Lua().DoString("EventManager.Dispatch(Event.CallBack_ClearAppMemorySuc)", "chunk");
    }

    /// <summary>
    /// 语音权限回调（原生传 "true"/"false"）。
    /// </summary>
    public void OnVoicePermesionSuc(string granted)
    {
        MinoNo.Engine.ILuaEnv lua = luaEnvProvider != null ? luaEnvProvider() : null;
        // The native "true" or "false" text becomes a Lua boolean literal in the dispatched call.
        string script = "EventManager.Dispatch(Event.CallBack_OnVoicePermesionSuc," + granted + ")";
        if (lua == null)
            throw new NullReferenceException();
        lua.DoString(script, "chunk");
    }
    /// <summary>
    /// SDK获取到的session
    /// </summary>
    public void SendSession(string session)
    {
        if (Main.instance == null)
            throw new NullReferenceException("Main.instance == null");
        // The session is stored before the dispatch, so a handler that reads
        // Main.instance.SdkSession sees the new value.
        Main.instance.SdkSession = session;
        Lua().DoString("EventManager.Dispatch(Event.CallBack_SendSession)", "chunk");
    }

    /// <summary>
    /// 支付回调
    /// </summary>
    public void OnPayCall(string msg)
    {
        MinoNo.Engine.ILuaEnv lua = luaEnvProvider != null ? luaEnvProvider() : null;
        // Same guarded form as OnScreenOrientation; msg must be Lua expression text.
        string script = "if Main then EventManager.Dispatch(Event.Call_OnPayCall," + msg + ") end";
        if (lua == null)
            throw new NullReferenceException();
        lua.DoString(script, "chunk");
    }
    /// <summary>
    /// 角色游戏时间回调
    /// </summary>
    internal const string RoleMeOnLineTimeChunk =
        "\r\n            if(RoleManager.GetRoleMeOnLineTime~=nil) then\r\n                return RoleManager.GetRoleMeOnLineTime()\r\n            end\r\n            return 0\r\n        ";

    public void OnRoleMeOnLineTime()
    {
        object[] results = Lua().DoString(RoleMeOnLineTimeChunk, "chunk");
        float onlineTime = 0f;
        // No results leave onlineTime at 0, and a null first result throws. A numeric result such
        // as 125 is parsed as 125f in the invariant culture before it reaches MuInterface.
        if (results != null && results.Length != 0)
        {
            object value = results[0];
            if (value == null)
                throw new NullReferenceException();
            onlineTime = float.Parse(ToStringIl2Cpp(value), CultureInfo.InvariantCulture);
        }
        MuInterface.Instance.RoleMeOnLineTime(onlineTime);
    }

    public void OnTranslateResult(string allContent)
    {
         // Stops quietly on a null or JSON-null payload, or when no translate handler is bound.
         TranslateInfo translateInfo = GetTranslateInfo(allContent);
        if (translateInfo == null)
            return;
        if (MuInterface.Instance.OnTranslateHandler == null)
            return;
        
        MuInterface.Instance.OnTranslateHandler(translateInfo);
    }

    private TranslateInfo GetTranslateInfo(string info)
    {
        if (info == null)
            return null;
        object deserialized = Json.Deserialize(info);
        if (deserialized == null)
            return null;
        Dictionary<string, object> dict = deserialized as Dictionary<string, object>;
        TranslateInfo translateInfo = new TranslateInfo();
        if (dict == null)
            throw new NullReferenceException("GetTranslateInfo: JSON nao e objeto");

        foreach (string key in s_TranslateKeys)
        {
            if (dict.ContainsKey(key))
            {
                object raw = dict[key];
                if (raw == null)
                    throw new NullReferenceException("GetTranslateInfo: valor null em '" + key + "'");
                string val = ToStringIl2Cpp(raw);
                // s_TranslateKeys holds only three keys, so the final else is reached only for
                // sourceLanguage.
                if (key == "index")
                    translateInfo.index = val;
                else if (key == "translateLanguage")
                    translateInfo.translateLanguage = val;
                else
                    translateInfo.sourceLanguage = val;
            }
        }
        return translateInfo;
    }
}
