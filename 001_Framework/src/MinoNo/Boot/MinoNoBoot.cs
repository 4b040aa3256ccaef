/*
 * Boots the Unity side of a client whose game logic runs in Lua. Awake builds the level-0 scene
 * objects, wires engine and framework seams, loads the encryption tables and, depending on
 * configuration, sets up a lab host or a production host. It then creates Main and calls
 * HostAwake, and Start, Update, LateUpdate and the application callbacks forward to Main after
 * that. Awake can stop early for a TLS probe, a shader probe, a failed version fetch or a
 * mandatory app update. In those cases m_Main stays null, so later callbacks either return at once
 * or run only the update-dialog gate. Each new Lua environment gets hooks that patch Shader, Input
 * and require. An optional scripted driver is attached once a global Main exists and is ticked
 * from LateUpdate. The static helpers build diagnostic text, screenshots and memory reports, and
 * Quit writes the bundle list and a summary before exiting with a code.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Framework;
using MinoNo.Engine;
using MinoNo.Render;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MiniJSON;
using XLua;

namespace MinoNo.Boot
{
    /// <summary>
    /// Nivel 0: monta a cena base (cameras, Canvas, EventSystem), liga as fronteiras do motor e conduz o
    /// Main original (Lua) pelos eventos do MonoBehaviour.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class MinoNoBoot : MonoBehaviour, IMainBehaviourHost, ICoroutineRunner
    {
        /// <summary>
        /// Set at the start of Awake and stays null before it. The static Quit, Capture and
        /// UiStencilReport methods reach the running component only through it.
        /// </summary>
        public static MinoNoBoot instance { get; private set; }

        private BootConfig m_Config;
        private Main m_Main;
        private LabHost m_Lab;
        /// <summary>
        /// The driver's optional per-frame function, called from LateUpdate with the seconds since
        /// start. It is disposed and cleared in onDisposing when the environment that owns it goes
        /// away.
        /// </summary>
        private LuaFunction m_DriverTick;
        /// <summary>
        /// The environment the driver was started on. CheckDriver compares it with the current
        /// environment, so a new environment after a restart gets its own driver.
        /// </summary>
        private LuaEnv m_DriverEnv;
        private int m_LuaEnvCount;
        /// <summary>
        /// Counts disposals of the driver's environment. When it is above zero, the log notes a
        /// restart and StartDriver passes true as the last argument of the driver's start call.
        /// </summary>
        private int m_LuaRestarts;
        private float m_StartRealtime;
        private bool m_Quitting;
        /// <summary>
        /// The last hot-update status line written. It starts empty so that the first formatted
        /// state always differs from it and is logged.
        /// </summary>
        private string m_HotState = "";
        /// <summary>
        /// Paths of finished downloads already logged. HashSet.Add returns false for a repeat, so
        /// each path is written once.
        /// </summary>
        private readonly HashSet<string> m_HotDone = new HashSet<string>();
        /// <summary>
        /// Seconds after start for one automatic capture. Zero disables it, and it is reset to zero
        /// once the capture fires.
        /// </summary>
        private float m_ShotAfter;
        /// <summary>
        /// Interval in seconds between memory reports. Zero turns them off, and m_NextMem holds the
        /// realtime of the next report.
        /// </summary>
        private float m_MemEvery;
        private float m_NextMem;
        /// <summary>
        /// Starts at -10 so the first key press is more than one second past it and is logged at
        /// once.
        /// </summary>
        private float m_LastKeyLog = -10f;
        private ProdHost m_Prod;
        private int m_LastScreenW;
        private int m_LastScreenH;
        /// <summary>
        /// Frames left before the Lua UI is refreshed after a window size change. Zero means no
        /// refresh is pending.
        /// </summary>
        private int m_ResizeFrames;
        private float m_NextScreenSync;
        private AppUpdateDialog m_UpdateDialog;
        /// <summary>
        /// Realtime of the next loaded-bundle scan. Scans run once per second and only when a lab
        /// host exists.
        /// </summary>
        private float m_NextBundleScan;
        private readonly HashSet<string> m_BundlesSeen = new HashSet<string>();

        public BootConfig config { get { return m_Config; } }
        public LabHost lab { get { return m_Lab; } }
        public ProdHost prod { get { return m_Prod; } }

        void Awake()
        {
            instance = this;
            m_StartRealtime = Time.realtimeSinceStartup;
            m_Config = BootConfig.Load();
            // The log opens before any other step so that early exits such as the probes or a
            // failed version fetch are still recorded.
            BootLog.Init(m_Config.logFile);
            BootLog.Write("boot", "MU Jalvelor (cliente Unity, Lua original) | Unity " + Application.unityVersion
                + " | " + Application.platform + " | " + m_Config);
            DesktopWindowTitle.Apply();
            string tlsProbe = BootConfig.Get("TlsProbe", null);
            if (!string.IsNullOrEmpty(tlsProbe))
            {
                // Disabling the component stops Update and LateUpdate. m_Main stays null, so Start
                // also returns without work while the probe coroutine runs.
                enabled = false;
                StartCoroutine(ProdHost.TlsProbe(tlsProbe));
                return;
            }
            if (BootConfig.Get("ProbeShaders", "0") == "1")
            {
                enabled = false;
                ShaderProbe.Run(m_Config);
                return;
            }
            // The order matters: the Canvas must exist before Main takes it as uiRoot, and the
            // seams and the encryption tables are in place before either host is created.
            BuildLevel0Hierarchy();
            WireEngineSeams();
            InitEncryption();
            // A lab directory takes precedence over production mode. At most one of m_Lab and
            // m_Prod is set, and later code picks whichever is non-null.
            if (!string.IsNullOrEmpty(m_Config.labDir))
            {
                m_Lab = new LabHost(m_Config.labDir, this);
                try { m_Lab.FetchVersionConfig(); }
                catch (System.Exception ex)
                {
                    BootLog.Write("fatal", "laboratorio indisponivel: " + ex.Message);
                    enabled = false;
                    // Exit code 2 marks an unavailable version configuration. The same code is
                    // used when Main.Start fails in lab mode.
                    Quit(2);
                    return;
                }
                MuInterfacePC.host = m_Lab;
                m_Lab.hotUpdate = m_Config.hotUpdate;
                FrameworkSeams.urlMap = m_Lab.Map;
            }
            else if (m_Config.Prod)
            {
                m_Prod = new ProdHost(m_Config, this);
                try { m_Prod.FetchVersionConfig(); }
                catch (System.Exception ex)
                {
                    BootLog.Write("fatal", "producao: Version.json indisponivel: " + ex.Message);
                    enabled = false;
                    Quit(2);
                    return;
                }
                MuInterfacePC.host = m_Prod;
                FrameworkSeams.urlMap = m_Prod.Map;
                // The test login is enabled only when the driver is requested. CheckDriver also
                // accepts a production run as long as ProdTestLogin.instance exists.
                if (m_Config.driver) ProdTestLogin.TryEnable();
                // In dry-run mode, TCP connections go through the production host's AllowTcp
                // check.
                if (m_Config.dryRun) FrameworkSeams.tcpGuard = m_Prod.AllowTcp;
            }

            // A mandatory update returns here before Main is created. From then on Update only
            // runs UpdateAppUpdateGate.
            if (CheckAppUpdate()) return;

            // Invariant culture makes "2.5" parse the same on every locale. A value that is not a
            // number throws and ends Awake at this point.
            m_ShotAfter = float.Parse(BootConfig.Get("ShotAfter", "0"), System.Globalization.CultureInfo.InvariantCulture);
            m_MemEvery = float.Parse(BootConfig.Get("MemEvery", "0"), System.Globalization.CultureInfo.InvariantCulture);

            // Clearing onTypeWrapped stops the wrap hook, which holds a registry reference from
            // the old environment, from being called again. If the disposed environment is the
            // driver's, the tick is released and the restart is counted so that CheckDriver
            // attaches again later.
            XLuaEnvAdapter.onDisposing = env =>
            {
                ObjectTranslator.onTypeWrapped = null;
                if (ReferenceEquals(env, m_DriverEnv))
                {
                    if (m_DriverTick != null) { m_DriverTick.Dispose(); m_DriverTick = null; }
                    m_DriverEnv = null;
                    m_LuaRestarts++;
                    BootLog.Write("boot", "LuaEnv descartada (Restart do Main); o jogador automatico religa na nova");
                }
            };
            // Runs for every new environment. onTypeWrapped is reset first, so the type-wrap hook
            // is active only when permissive mode installs it again for this environment. The
            // other hooks are applied in the order shown, with the Shader proxy always applied
            // first.
            XLuaEnvAdapter.onCreated = env =>
            {
                m_LuaEnvCount++;
                ObjectTranslator.onTypeWrapped = null;
                InstallShaderFindHook(env);
                if (IsDesktopPlayer) InstallDesktopInputHook(env);
                LabHost.InstallMissingTypeHook(env, m_Config.permissive);
                if (m_Config.permissive) InstallTypeWrapHook(env);
                if (m_Lab != null) m_Lab.InstallLuaHooks(env);
                if (m_Prod != null) m_Prod.InstallLuaHooks(env);
                if (m_Config.traceAssets) LabHost.InstallAssetTrace(env);
            };
            var resource = new ResourceAsset();
            resource.packageConfig.localResUrl = "/BuildRes";
            if (m_Config.hotUpdate)
            {
                // The server URL comes from the lab host, then the production host's Version URL,
                // then the literal "hotupdate". It is set only when hot update is enabled.
                resource.downloadConfig.serverUrl = m_Lab != null ? m_Lab.GetResUpdateUrl()
                    : m_Prod != null ? m_Prod.VersionUrl : "hotupdate";
            }
            resource.downloadConfig.useZip = false;
            resource.downloadConfig.installVersion = "1.1.155.0";
            resource.downloadConfig.localVersion = "1.1.155.0";
            resource.downloadConfig.serverVersion = "1.1.38.0";
            resource.downloadConfig.platformPre = "xyOnline1";
            var lua = new LuaAsset();
            MainShim.resource = resource;
            MainShim.lua = lua;
            LuaAsset.editorUsesBundle = Application.isEditor;
            // Environments created through LuaAsset are XLuaEnvAdapter instances, which is the
            // type whose static onCreated and onDisposing callbacks are set above.
            LuaAsset.luaEnvFactory = () => new XLuaEnvAdapter();
            LauncherStringTable.lua = new XLuaLauncherStrings();
            // Assigned before Main is built, so calls Main makes through its host during HostAwake
            // reach this component's IMainBehaviourHost members.
            Main.host = this;
            m_Main = new Main
            {
                uiRoot = transform.Find("Canvas"),
                audio = new BootAudioAsset(),
                resource = resource,
                lua = lua,
                net = NetManager.net
            };
            m_Main.HostAwake();
            BootLog.Write("boot", "Main.Awake ok (uiRoot=" + m_Main.uiRoot + ")");
        }

        void Start()
        {
            // m_Main is null when Awake stopped early for a probe, a failed fetch or a mandatory
            // update.
            if (m_Main == null)
                return;
            try { m_Main.HostStart(); }
            catch (System.Exception ex)
            {
                BootLog.Write("fatal", "Main.Start: " + ex);
                // In lab mode a load failure also requests exit code 2. The rethrow still hands
                // the exception to Unity.
                if (m_Lab != null) Quit(2);   // no laboratorio erro na carga do Lua nao e' estado valido
                throw;
            }
            // The log line shows whether Start went down the hot-update path, which loads the
            // manifest and lists before Lua, or loaded the Lua directly.
            var res = MainShim.resource as ResourceAsset;
            if (res != null && res.mode == ResourceMode.HotUpdate)
                BootLog.Write("boot", "Main.Start: modo HotUpdate; manifesto e listas (LoadManifestAsyncAndroid) antes do Lua; persistente="
                    + EngineHost.paths.persistentDataPath + " versao local=" + FrameworkSeams.platform.GetLocalResVersion());
            else BootLog.Write("boot", "Main.Start ok: Lua original carregado do lua.u3d (require \"Main\" concluido)");
        }

        private void CheckDriver()
        {
            // Returns unless the driver is enabled and either a lab host or an active test login
            // exists.
            if (!m_Config.driver || (m_Lab == null && ProdTestLogin.instance == null)) return;
            var env = XLuaEnvAdapter.current != null ? XLuaEnvAdapter.current.env : null;
            // The driver attaches at most once per environment. A new environment after a restart
            // has a different reference and passes this check.
            if (env == null || ReferenceEquals(env, m_DriverEnv)) return;
            // The driver waits until the Lua global Main exists, which delays the start until the
            // Main script has been required.
            if (env.Global.Get<LuaTable>("Main") == null) return;
            m_DriverEnv = env;
            BootLog.Write("boot", "Lua pronto (VM " + m_LuaEnvCount + "): Main carregado do lua.u3d"
                + (m_LuaRestarts > 0 ? " depois do Restart do Main" : ""));
            StartDriver();
        }

        // registra cada mudanca do agregado do hot-update e cada download concluido
        private void LogHotUpdate()
        {
            var res = MainShim.resource as ResourceAsset;
            if (res == null || res.mode != ResourceMode.HotUpdate) return;
            // The line is built from four counters, so any change to the versions or download
            // counts produces a new line. For example, a move from downloads=3/10 to 4/10 writes
            // one line.
            string state = string.Format("local={0} servidor={1} downloads={2}/{3}",
                HotUpdatePorcessMgr.localVersion, HotUpdatePorcessMgr.serverVersion,
                HotUpdatePorcessMgr.currentDownloadCount, HotUpdatePorcessMgr.totalDownloadCount);
            if (state != m_HotState)
            {
                m_HotState = state;
                BootLog.Write("hotupdate", state + " (" + HotUpdatePorcessMgr.totalDownloadSize + " bytes)");
                var reqs = HotUpdatePorcessMgr.downloadRequests;
                // Finished requests are checked only when the status line changes, and each path
                // is logged once because m_HotDone refuses repeats.
                if (reqs != null)
                    foreach (var r in reqs)
                        if (r != null && r.isDone && m_HotDone.Add(r.path))
                            BootLog.Write("hotupdate", "baixado: " + r.path + " (" + r.size + " bytes)" + (r.isError ? " (erro " + r.error + ")" : ""));
            }
        }

        void Update()
        {
            // Without Main, only the update dialog gate runs: an automatic capture, a scripted
            // Update click and the timeout.
            if (m_Main == null)
            {
                UpdateAppUpdateGate();
                return;
            }
            // The frame delta is published before HostUpdate so that the engine services see this
            // frame's value during Main's update.
            EngineServices.deltaTime = Time.deltaTime;
            m_Main.HostUpdate();
            CheckDriver();
            LogHotUpdate();
            // ScanLoadedBundles moves m_NextBundleScan one second ahead, which limits the scan to
            // once per second.
            if (m_Lab != null && Time.realtimeSinceStartup >= m_NextBundleScan) ScanLoadedBundles();
            if (IsDesktopPlayer) CheckResize();
            LogPhysicalInput();
            if (m_MemEvery > 0f && Time.realtimeSinceStartup >= m_NextMem)
            {
                // The next report time is set before the report is written, so a slow report does
                // not shift the schedule by its own duration.
                m_NextMem = Time.realtimeSinceStartup + m_MemEvery;
                BootLog.Write("mem", MemReport());
            }
            if (m_ShotAfter > 0f && Time.realtimeSinceStartup - m_StartRealtime > m_ShotAfter)
            {
                BootLog.Write("boot", "captura automatica (" + m_ShotAfter + " s)");
                // The delay is reset to zero before the capture starts, so the capture happens
                // once. Code -1 tells Capture not to quit afterwards.
                m_ShotAfter = 0f;
                Capture(m_Config.Prod ? "prod-auto" : "auto", -1);
            }
            // m_Quitting is set by Quit, so later frames do not repeat the timeout. The driver's
            // minono_lab_timeout, if defined, runs before exit code 3.
            if (m_Config.seconds > 0f && Time.realtimeSinceStartup - m_StartRealtime > m_Config.seconds && !m_Quitting)
            {
                BootLog.Write("boot", "tempo esgotado (" + m_Config.seconds + " s)");
                CallDriver("minono_lab_timeout");
                Quit(3);
            }
        }

        // log de toque/mouse/teclado fisico (diagnostico)
        private void LogPhysicalInput()
        {
            // Buttons 0 to 2 are checked one by one, and only presses that begin this frame are
            // logged.
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonDown(b))
                    BootLog.Write("input", "clique fisico (botao " + b + ") em (" + Input.mousePosition.x.ToString("0") + "," + Input.mousePosition.y.ToString("0") + ")");
            for (int i = 0; i < Input.touchCount; i++)
            {
                var t = Input.GetTouch(i);
                // Only touches in the Began phase are logged, so a held finger gives one line.
                if (t.phase == TouchPhase.Began)
                    BootLog.Write("input", "toque fisico em (" + t.position.x.ToString("0") + "," + t.position.y.ToString("0") + ")");
            }
            // Unity's anyKeyDown is also true for mouse buttons, so those are excluded here. Key
            // lines are limited to one per second through m_LastKeyLog.
            if (Input.anyKeyDown && !Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)
                && !Input.GetMouseButtonDown(2) && Time.realtimeSinceStartup - m_LastKeyLog > 1f)
            {
                m_LastKeyLog = Time.realtimeSinceStartup;
                BootLog.Write("input", "tecla fisica");
            }
        }

        void LateUpdate()
        {
            if (m_Main == null)
                return;
            m_Main.HostLateUpdate();
            // The tick runs after Main's late update and receives the seconds since Awake. An
            // exception is logged and dropped, and the tick is called again next frame.
            if (m_DriverTick != null)
            {
                try { m_DriverTick.Call(Time.realtimeSinceStartup - m_StartRealtime); }
                catch (System.Exception ex) { BootLog.Write("error", "driver: " + ex.Message); }
            }
        }

        /// <summary>
        /// These four forwarders do nothing when Main was never created.
        /// </summary>
        void OnApplicationFocus(bool focus) { if (m_Main != null) m_Main.HostOnApplicationFocus(focus); }
        void OnApplicationPause(bool pause) { if (m_Main != null) m_Main.HostOnApplicationPause(pause); }
        void OnApplicationQuit() { if (m_Main != null) m_Main.HostOnApplicationQuit(); }
        void OnDestroy() { if (m_Main != null) m_Main.HostOnDestroy(); }

        // Shader.Find do Lua passa primeiro pelo ShaderSwap
        private static void InstallShaderFindHook(LuaEnv env)
        {
            // Replaces CS.UnityEngine.Shader in Lua with a proxy table. Find tries ShaderSwap
            // first and falls back to Unity's Shader.Find, while other reads and writes pass to
            // the real type through __index and __newindex. rawset stores the proxy directly,
            // without calling metamethods of the CS.UnityEngine table. Lua code that cached Shader
            // in a local before this runs keeps the real type.
            env.DoString(@"
local Shader = CS.UnityEngine.Shader
local swap = CS.MinoNo.Render.ShaderSwap
local proxy = setmetatable({
  Find = function(name)
    local s = swap.Find(name)
    if s == nil then s = Shader.Find(name) end
    return s
  end,
}, {__index = Shader, __newindex = Shader})
rawset(CS.UnityEngine, 'Shader', proxy)
", "minono_shader_find", null);
        }

        private static bool IsDesktopPlayer
        {
            get
            {
                // Only the Windows, macOS and Linux standalone players count. The editor and
                // mobile players return false, so the input hook and the resize checks stay off
                // there.
                return Application.platform == RuntimePlatform.WindowsPlayer
                    || Application.platform == RuntimePlatform.OSXPlayer
                    || Application.platform == RuntimePlatform.LinuxPlayer;
            }
        }

        // desktop: WASD aliasado para as setas no Input do Lua e joystick do Main_JoyStickUI em modo isEditor
        private static void InstallDesktopInputHook(LuaEnv env)
        {
            // wrap makes a query for W, A, S or D also succeed when the matching arrow key is
            // active. Queries for any other key, arrows included, check only that key. For
            // example, GetKey(A) while LeftArrow is held: the check of A fails, the alias gives
            // LeftArrow, and that check returns true. The require wrapper checks after every
            // require whether the global Main_JoyStickUI with an OnShow method exists. It then
            // patches OnShow once so that isEditor is set after the original call. It restores the
            // original require only if no other wrapper replaced it in the meantime.
            env.DoString(@"
local Input = CS.UnityEngine.Input
local KC = CS.UnityEngine.KeyCode
local alias = {[KC.W] = KC.UpArrow, [KC.S] = KC.DownArrow, [KC.A] = KC.LeftArrow, [KC.D] = KC.RightArrow}
local function wrap(f)
  return function(k)
    if f(k) then return true end
    local a = alias[k]
    return a ~= nil and f(a) or false
  end
end
local proxy = setmetatable({
  GetKey = wrap(Input.GetKey), GetKeyDown = wrap(Input.GetKeyDown), GetKeyUp = wrap(Input.GetKeyUp),
}, {__index = Input, __newindex = Input})
rawset(CS.UnityEngine, 'Input', proxy)
local req = require
local patched = false
local hook
hook = function(name, ...)
  local r = req(name, ...)
  if not patched then
    local J = rawget(_G, 'Main_JoyStickUI')
    if J and J.OnShow then
      patched = true
      local onShow = J.OnShow
      J.OnShow = function(self, ...)
        local ret = onShow(self, ...)
        self.isEditor = true
        return ret
      end
      if require == hook then require = req end
    end
  end
  return r
end
require = hook
", "minono_desktop_input", null);
            BootLog.Write("boot", "entrada do desktop: WASD/setas no joystick do Lua (Main_JoyStickUI.isEditor), resto pelo caminho original");
        }

        // compara a versao do aplicativo com a exigida no VersionList; atualizacao obrigatoria abre a caixa "Software Update"
        private bool CheckAppUpdate()
        {
            // The version list comes from whichever host exists. Without either host, the list is
            // null and the check is skipped.
            var list = m_Lab != null ? m_Lab.GetVersionConfig() : m_Prod != null ? m_Prod.GetVersionConfig() : null;
            if (string.IsNullOrEmpty(list))
                return false;
            string playerVersion = BootConfig.Get("PlayerVersion", Application.version);
            // This is reached only with a non-empty list, which needs one of the two hosts, so
            // m_Prod is non-null whenever m_Lab is null here.
            string resVersion = m_Lab != null ? m_Lab.GetLocalResVersion() : m_Prod.GetLocalResVersion();
            AppUpdateCheck check;
            // An invalid version list does not block the boot. It is logged as a warning, and the
            // game continues as if no update were required.
            try { check = AppUpdateCheck.Evaluate(list, playerVersion, resVersion); }
            catch (System.Exception ex)
            {
                BootLog.Write("warn", "checagem de versao: " + ex.Message);
                return false;
            }
            BootLog.Write("boot", "versao do aplicativo " + playerVersion + " (hot-update " + resVersion
                + "); exigida " + (check.requiredVersion ?? "-") + " em VersionList[" + (check.entryKey ?? "-")
                + "]; atualizacao obrigatoria=" + check.required);
            if (!check.required)
                return false;
            BootLog.Write("boot", "atualizacao obrigatoria: caixa \"Software Update\" (Update abre " + check.url + "; Leave fecha o jogo)");
            // Awake returns before its own ShotAfter parse when an update is required, so the
            // value is read here to let UpdateAppUpdateGate capture the dialog.
            m_ShotAfter = float.Parse(BootConfig.Get("ShotAfter", "0"), System.Globalization.CultureInfo.InvariantCulture);
            m_UpdateDialog = gameObject.AddComponent<AppUpdateDialog>();
            m_UpdateDialog.check = check;
            m_UpdateDialog.dryRun = m_Config.dryRun;
            return true;
        }

        private void UpdateAppUpdateGate()
        {
            // Time counts from Awake, the same base the Main path uses for its captures and
            // timeout.
            float t = Time.realtimeSinceStartup - m_StartRealtime;
            if (m_ShotAfter > 0f && t > m_ShotAfter)
            {
                m_ShotAfter = 0f;
                Capture("atualizacao", -1);
            }
            // A test hook that needs AutoUpdateClick=1 and more than 8 seconds since start. The
            // dialog is cleared after the press, so the press and Quit(0) happen once.
            if (m_UpdateDialog != null && BootConfig.Get("AutoUpdateClick", "0") == "1" && t > 8f)
            {
                BootLog.Write("boot", "atualizacao: clique de teste em Update (-mhAutoUpdateClick)");
                m_UpdateDialog.PressUpdate();
                Quit(0);
                m_UpdateDialog = null;
            }
            // The configured run time also ends an update-gated session, with exit code 3.
            if (m_Config.seconds > 0f && t > m_Config.seconds && !m_Quitting)
                Quit(3);
        }

        // A janela do PC pode mudar de tamanho depois da primeira cena; o UIManager do Lua guarda a largura
        // do startup e e atualizado quando a viewport muda.
        private void CheckResize()
        {
            // Once per second the width of the Lua UIManager is checked against the Canvas,
            // independent of size events, and the window title is applied again.
            if (Time.realtimeSinceStartup >= m_NextScreenSync)
            {
                m_NextScreenSync = Time.realtimeSinceStartup + 1f;
                SyncLuaScreenWidth();
                DesktopWindowTitle.Apply();
            }
            // While the size stays the same, the pending count goes down by one per frame. For
            // example, a change at frame N sets it to 2, frame N+1 leaves 1, and frame N+2 reaches
            // 0 and refreshes. Repeated changes reset it to 2, so the refresh waits until the size
            // stops changing.
            if (Screen.width == m_LastScreenW && Screen.height == m_LastScreenH)
            {
                if (m_ResizeFrames > 0 && --m_ResizeFrames == 0)
                    RefreshLuaScreen();
                return;
            }
            // The fields start at zero, so the first size seen is only recorded and no refresh is
            // scheduled for it.
            bool first = m_LastScreenW == 0;
            m_LastScreenW = Screen.width;
            m_LastScreenH = Screen.height;
            DesktopWindowTitle.Apply();
            if (!first)
                m_ResizeFrames = 2;
        }

        private void SyncLuaScreenWidth()
        {
            LuaEnv env = XLuaEnvAdapter.current != null ? XLuaEnvAdapter.current.env : null;
            RectTransform canvas = m_Main != null ? m_Main.uiRoot as RectTransform : null;
            if (env == null || canvas == null)
                return;
            try
            {
                LuaTable ui = env.Global.Get<LuaTable>("UIManager");
                if (ui == null)
                    return;
                // A width of zero or below, or within one unit of the Canvas width, is left alone.
                // For example, 1334 against a Canvas of 1500 triggers a refresh.
                double center = ui.Get<double>("width");
                if (center <= 0 || System.Math.Abs(center - canvas.rect.width) <= 1)
                    return;
                BootLog.Write("boot", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "UIManager.width {0:0} difere do Canvas {1:0} (tela {2}x{3}): atualiza", center, canvas.rect.width, Screen.width, Screen.height));
                RefreshLuaScreen();
            }
            catch (System.Exception ex) { BootLog.Write("warn", "UIManager.width: " + ex.Message); }
        }

        private void RefreshLuaScreen()
        {
            LuaEnv env = XLuaEnvAdapter.current != null ? XLuaEnvAdapter.current.env : null;
            if (env == null)
                return;
            try
            {
                // The chunk does nothing unless UIManager, RefreshScaleRatio and
                // CS.Main.instance.uiRoot all exist. It copies the root rect's width and height
                // into UIManager before recalculating the scale. The log line after it is written
                // whichever way the guard went.
                env.DoString(@"
if UIManager and UIManager.RefreshScaleRatio and CS.Main.instance and CS.Main.instance.uiRoot then
  UIManager.width = CS.Main.instance.uiRoot.rect.width
  UIManager.height = CS.Main.instance.uiRoot.rect.height
  UIManager.RefreshScaleRatio()
end", "minono_resize");
                BootLog.Write("boot", "janela " + Screen.width + "x" + Screen.height + ": UIManager.RefreshScaleRatio");
            }
            catch (System.Exception ex) { BootLog.Write("warn", "resize: " + ex.Message); }
        }

        // a cada tipo embrulhado pelo ObjectTranslator chama minono_wrap_obj_meta(metatable, nome do tipo) no Lua
        private static void InstallTypeWrapHook(LuaEnv env)
        {
            // The Lua function is read once, when the hook is installed. luaL_ref pops it from the
            // stack and keeps it in the registry, so a minono_wrap_obj_meta defined later in the
            // environment is not seen.
            System.IntPtr l = env.L;
            LuaDLL.Lua.xlua_getglobal(l, "minono_wrap_obj_meta");
            int fnRef = LuaDLL.Lua.luaL_ref(l);
            ObjectTranslator.onTypeWrapped = (System.IntPtr L, System.Type type) =>
            {
                BootLog.RegisterType(type);
                // The stack top is saved and restored so the stack ends balanced whether pcall
                // succeeds or leaves an error message.
                int top = LuaDLL.Lua.lua_gettop(L);
                LuaDLL.Lua.lua_getref(L, fnRef);
                LuaDLL.Lua.luaL_getmetatable(L, type.FullName);
                // Nested type names use '+' in .NET, so a type such as "A.B+C" is passed to Lua as
                // "A.B.C". The call passes two arguments and expects no result.
                LuaDLL.Lua.lua_pushstring(L, type.FullName.Replace('+', '.'));
                if (LuaDLL.Lua.lua_pcall(L, 2, 0, 0) != 0)
                    BootLog.Write("warn", "minono_wrap_obj_meta(" + type.FullName + "): " + LuaDLL.Lua.lua_tostring(L, -1));
                LuaDLL.Lua.lua_settop(L, top);
            };
        }

        private void StartDriver()
        {
            LuaEnv env = XLuaEnvAdapter.current != null ? XLuaEnvAdapter.current.env : null;
            if (env == null)
            {
                BootLog.Write("error", "driver: sem LuaEnv");
                return;
            }
            // -mhDriverFile: driver alternativo lido do disco
            string driverPath = BootConfig.Get("DriverFile", "");
            if (!string.IsNullOrEmpty(driverPath))
            {
                if (File.Exists(driverPath))
                {
                    string dp = driverPath;
                    // The loader answers only the name minono_lab_driver and returns null for
                    // every other module, so normal lookup continues. The path is copied into dp
                    // so the lambda keeps this value.
                    env.AddLoader((ref string name) => name == "minono_lab_driver" ? File.ReadAllBytes(dp) : null);
                    BootLog.Write("lab", "jogador automatico do arquivo " + dp + " (-mhDriverFile)");
                }
                else BootLog.Write("error", "driver: -mhDriverFile inexistente: " + driverPath);
            }
            // stopAt is escaped for a single-quoted Lua string literal. Backslashes come first so
            // the escapes added after them are not doubled. For example, it's becomes it\'s. A
            // null value becomes an empty string through the concatenation with "".
            string stopAt = ("" + m_Config.stopAt).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
            // The start call receives four arguments: the quit-after-login flag, the escaped stop
            // point, the shot delay in invariant format, and whether this is a restarted
            // environment.
            env.DoString("minono_lab_driver = require('minono_lab_driver'); minono_lab_driver.start("
                + (m_Config.quitAfterLogin ? "true" : "false") + ", '" + stopAt + "', "
                + m_Config.shotDelay.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ", " + (m_LuaRestarts > 0 ? "true" : "false") + ")", "minono_lab_driver_start");
            // This is null when the driver defines no global minono_lab_tick. LateUpdate then
            // skips the tick.
            m_DriverTick = env.Global.Get<LuaFunction>("minono_lab_tick");
            BootLog.Write("lab", "jogador automatico ligado");
        }

        private void CallDriver(string fn)
        {
            LuaEnv env = XLuaEnvAdapter.current != null ? XLuaEnvAdapter.current.env : null;
            if (env == null)
                return;
            try
            {
                // A missing global function is skipped without logging, and errors raised inside
                // it are logged under the function's name.
                LuaFunction f = env.Global.Get<LuaFunction>(fn);
                if (f != null)
                    f.Call();
            }
            catch (System.Exception ex) { BootLog.Write("error", fn + ": " + ex.Message); }
        }

        private void ScanLoadedBundles()
        {
            // Every call pushes the next scheduled scan one second ahead, including the final scan
            // made by WriteBundlesSeen.
            m_NextBundleScan = Time.realtimeSinceStartup + 1f;
            foreach (var b in AssetBundle.GetAllLoadedAssetBundles())
                if (b != null) m_BundlesSeen.Add(b.name);
        }

        // lista dos bundles usados ao lado do log; sem lab nao ha destino
        private void WriteBundlesSeen()
        {
            // Nothing is written outside lab mode or without a log file path, because the list is
            // stored next to the log.
            if (m_Lab == null || string.IsNullOrEmpty(m_Config.logFile))
                return;
            try
            {
                ScanLoadedBundles();
                var names = new List<string>(m_BundlesSeen);
                // Ordinal sorting gives the same file content for the same set of names on every
                // run and culture.
                names.Sort(System.StringComparer.Ordinal);
                File.WriteAllLines(m_Config.logFile + ".bundles.txt", names.ToArray());
                BootLog.Write("boot", names.Count + " bundles usados -> " + m_Config.logFile + ".bundles.txt");
            }
            catch (System.Exception ex) { BootLog.Write("warn", "lista de bundles: " + ex.Message); }
        }

        public static void Quit(int code)
        {
            // m_Quitting stops the timeout in Update from quitting again on later frames. The
            // bundle list is written before the summary line. Quit is static and still logs and
            // exits if no instance exists.
            if (instance != null) { instance.m_Quitting = true; instance.WriteBundlesSeen(); }
            BootLog.Write("boot", "encerrando com codigo " + code + "\n" + BootLog.Summary());
            Application.Quit(code);
        }

        // ---- fronteiras do motor: caminhos, tempo, entrada, audio, logs ----

        private void WireEngineSeams()
        {
            // A configured directory replaces Unity's persistent data path and is created when
            // missing. The default path is used as is.
            string persistent = m_Config.persistentDir ?? Application.persistentDataPath;
            if (!string.IsNullOrEmpty(m_Config.persistentDir))
                Directory.CreateDirectory(persistent);
            // fora do Android os bundles vem do disco por file://
            if (Application.platform != RuntimePlatform.Android)
                FrameworkSeams.streamingAssetsUrl = "file://" + m_Config.bundlesDir.TrimEnd('/');
            EngineHost.paths = new PlatformPaths
            {
                platform = Application.platform,
                dataPath = Application.dataPath,
                persistentDataPath = persistent,
                streamingAssetsPath = Application.streamingAssetsPath,
                streamingAssetsDir = m_Config.bundlesDir,
                isEditor = Application.isEditor
            };
            EngineHost.time = new UnityEngineTime();
            // This component serves as the engine's coroutine runner, so engine coroutines stop
            // when this GameObject is destroyed.
            EngineHost.coroutines = this;
            EngineHost.logSink = (t, m) => Debug.unityLogger.Log(t, m);
            EngineServices.input = new UnityInputSource();
            EngineServices.prefs = new UnityPlayerPrefs();
            EngineServices.audio = new UnityAudioBackend();
            FrameworkSeams.platform = new MuInterfaceResPlatform();
            FrameworkSeams.instatiateManager = new UnityInstatiateManager();
            FrameworkSeams.traceInstantiate = m_Config.traceInstantiate;
            if (!string.IsNullOrEmpty(m_Config.hotDir))
            {
                FrameworkSeams.localHotUpdateDir = m_Config.hotDir;
                var hotSeen = new System.Collections.Generic.HashSet<string>();
                // Each release path served from the local hot-update directory is logged once,
                // tracked through the set captured by this lambda.
                FrameworkSeams.onLocalHotUpdateHit = p =>
                {
                    if (hotSeen.Add(p))
                        BootLog.Write("hot", "da release: " + p);
                };
                // Paths are joined by plain concatenation, so hotDir and bundlesDir need a
                // trailing separator for "Bundles/" to land inside them.
                BootLog.Write("boot", "hot-update local: " + m_Config.hotDir + "Bundles/ antes de " + m_Config.bundlesDir + "Bundles/"
                    + (File.Exists(m_Config.hotDir + "Bundles/lua.u3d") ? " (lua.u3d da release)" : " (sem lua.u3d na release)"));
            }
            // The log manager is looked up when the callback runs, so these callbacks work even if
            // LogManager.instance is replaced or created after wiring.
            FrameworkSeams.logSetVersion = v =>
            {
                var lm = LogManager.instance;
                if (lm != null)
                    lm.SetVersion(v);
            };
            FrameworkSeams.logHttpPostActionSteps = t =>
            {
                LogManager.instance?.HttpPostActionSteps(t);
            };
            MUCallback.componentFactory = () => new MUCallback();
            // A LogManager is created only if none exists yet, so running the wiring again does
            // not make a second one.
            if (LogManager.instance == null)
            {
                var log = new LogManager();
                log.HostAwake();
            }
            // ShaderSwap is wired before GfxBoot.Start, so any loading GfxBoot starts already goes
            // through the swap hooks.
            WireShaderSwap();
            GfxBoot.Start(this, m_Config);
            // The registered count is the total of listed extension classes minus the ones
            // reported missing. For example, 12 listed and 2 missing logs 10/12 and the missing
            // names.
            var missing = XLuaReflectionConfig.Missing;
            BootLog.Write("boot", "xLua: classes de extensao registradas por reflexao: "
                + ((XLuaReflectionConfig.ExtensionClassNames.Length - missing.Count)) + "/" + XLuaReflectionConfig.ExtensionClassNames.Length
                + (missing.Count > 0 ? " (ausentes: " + string.Join(", ", missing) + ")" : ""));
        }

        // os materiais do jogo chegam aqui pelos caminhos do Lua e saem trocados pras contrapartes que rodam:
        // Shader.Find (carga sob demanda), assets carregados (prefab, material, ScriptableObject, MonoBehaviour)
        // e cenas carregadas
        private void WireShaderSwap()
        {
            // Initialized once here with no bundle, and again from initOverride each time the
            // shader bundle is handed in.
            ShaderSwap.Init(null);
            if (!string.IsNullOrEmpty(m_Config.unported))
            {
                UnportedPolicy pol;
                // Parsing ignores case. An unknown policy name leaves the current policy in place,
                // and the log still shows the policy that is active.
                if (System.Enum.TryParse(m_Config.unported, true, out pol)) ShaderSwap.Unported = pol;
                BootLog.Write("render", "ShaderSwap.Unported = " + ShaderSwap.Unported);
            }
            ShaderEx.initOverride = bundle =>
            {
                // The bundle is kept so that FindInShaderBundle can search it when neither the
                // swap table nor Unity knows a shader name.
                s_ShaderBundle = bundle;
                ShaderSwap.Init(null);
                BootLog.Write("render", "ShaderEx.Init(" + (bundle != null ? bundle.name : "null") + "): shader.u3d so carregado (sem LoadAllAssets); materiais trocados pelo ShaderSwap");
            };
            // Lookup order: the ShaderSwap table, then Unity's Shader.Find, then the shader
            // bundle. The result is null only when all three fail.
            ShaderEx.findOverride = name =>
                ShaderSwap.Find(name) ?? Shader.Find(name) ?? FindInShaderBundle(name);
            // Each loaded asset is handled by its type: a GameObject gets its hierarchy fixed, a
            // Material is swapped, and a ScriptableObject or MonoBehaviour has its material fields
            // scanned. An exception is logged for that asset only.
            FrameworkSeams.onAssetLoaded = asset =>
            {
                try
                {
                    var go = asset as GameObject;
                    if (go != null) { UiRender.FixHierarchy(go); return; }
                    var mat = asset as Material;
                    if (mat != null) { ShaderSwap.FixMaterial(mat); return; }
                    // ScriptableObject/MonoBehaviour: materiais guardados em campos
                    if (asset is ScriptableObject || asset is MonoBehaviour)
                        FixMaterialFields(asset);
                }
                catch (System.Exception ex) { BootLog.Write("warn", "ShaderSwap em " + asset.name + ": " + ex.Message); }
            };
            FrameworkSeams.assetLoadOverride = (path, type) =>
            {
                // Only ShaderVariantCollection requests are answered. Every other type returns
                // null here.
                if (type != typeof(ShaderVariantCollection))
                    return null;
                BootLog.Write("render", "ShaderVariantCollection " + path + ": entregue vazia (o original so tem variantes GLES3; desvio)");
                // The empty collection is named after the file. For example,
                // "a/b/x.shadervariants" gives "x".
                return new ShaderVariantCollection { name = System.IO.Path.GetFileNameWithoutExtension(path) };
            };
            // Scenes loaded after this point have their shaders swapped as they arrive, and the
            // number of swaps is logged per scene.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) =>
            {
                int n = ShaderSwap.FixScene(scene);
                BootLog.Write("render", "cena " + scene.name + " carregada (" + mode + "): " + n + " trocas de shader");
            };
        }

        // diagnostico: renderers com material de shader sem porte, por shader, com um exemplo por GameObject
        private static string DescribeRender()
        {
            var shaders = new Dictionary<string, int>();
            var example = new Dictionary<string, string>();
            // Only enabled renderers on active objects are counted. A shader's first material
            // records the example, and later ones only raise the count.
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy)
                    continue;
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null || m.shader == null || m.shader.isSupported)
                        continue;
                    string name = m.shader.name;
                    int n;
                    shaders.TryGetValue(name, out n);
                    shaders[name] = n + 1;
                    if (n == 0)
                        example[name] = r.gameObject.name + " / " + m.name;
                }
            }
            // The JSON is assembled by hand. renderersActive is always the first field, which is
            // why the comma before "api" is always written.
            var sb = new System.Text.StringBuilder();
            // renderers ativos, camera principal e o DynamicTerrain
            int active = 0;
            // A second pass over the renderers counts every active one, whatever its shader
            // support.
            foreach (var rr in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                if (rr.enabled && rr.gameObject.activeInHierarchy) active++;
            var cam = Camera.main;
            sb.Append("{\"renderersActive\":").Append(active);
            if (cam != null)
            {
                var cp = cam.transform.position;
                var ce = cam.transform.eulerAngles;
                sb.Append(",\"camera\":{\"name\":\"").Append(cam.name).Append("\",\"pos\":[")
                  .Append(cp.x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                  .Append(cp.y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                  .Append(cp.z.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)).Append("],\"euler\":[")
                  .Append(ce.x.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                  .Append(ce.y.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)).Append("],\"fov\":")
                  .Append(cam.fieldOfView.ToString("F1", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(",\"far\":").Append(cam.farClipPlane.ToString("F0", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(",\"cullingMask\":").Append(cam.cullingMask)
                  .Append(",\"clear\":\"").Append(cam.clearFlags).Append("\"}");
            }
            var dyn = GameObject.Find("DynamicTerrain");
            if (dyn != null)
            {
                var mr = dyn.GetComponent<MeshRenderer>();
                var p = dyn.transform.position;
                sb.Append(",\"dynamicTerrain\":{\"active\":").Append(dyn.activeInHierarchy ? "true" : "false")
                  .Append(",\"layer\":").Append(dyn.layer)
                  .Append(",\"pos\":[").Append(p.x.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                  .Append(p.y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                  .Append(p.z.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)).Append(']');
                if (mr != null)
                {
                    sb.Append(",\"rendererEnabled\":").Append(mr.enabled ? "true" : "false")
                      .Append(",\"isVisible\":").Append(mr.isVisible ? "true" : "false")
                      .Append(",\"shader\":\"").Append(mr.sharedMaterial != null && mr.sharedMaterial.shader != null ? mr.sharedMaterial.shader.name : "null").Append('"')
                      .Append(",\"supported\":").Append(mr.sharedMaterial != null && mr.sharedMaterial.shader != null && mr.sharedMaterial.shader.isSupported ? "true" : "false");
                }
                sb.Append('}');
            }
            sb.Append(',');
            sb.Append("\"api\":\"").Append(SystemInfo.graphicsDeviceType).Append("\",\"gpu\":\"")
              .Append(SystemInfo.graphicsDeviceName).Append("\",\"swap\":").Append(ShaderSwap.Stats.ToJson())
              .Append(",\"unsupportedActive\":{");
            bool first = true;
            foreach (var kv in shaders)
            {
                if (!first)
                    sb.Append(',');
                first = false;
                // Double quotes in shader and object names become single quotes, so they do not
                // end the JSON strings early.
                sb.Append('"').Append(kv.Key.Replace("\"", "'")).Append("\":{\"materials\":").Append(kv.Value)
                  .Append(",\"example\":\"").Append(example[kv.Key].Replace("\"", "'")).Append("\"}");
            }
            // The first brace closes unsupportedActive and the second closes the root object.
            return sb.Append("}}").ToString();
        }

        // shader sem porte procurado por nome nos shaders do shader.u3d, indexados na primeira falta
        private static AssetBundle s_ShaderBundle;
        /// <summary>
        /// Built on the first search after a bundle is stored and reused afterwards. If two shaders
        /// share a name, the first one loaded is kept.
        /// </summary>
        private static Dictionary<string, Shader> s_BundleShaders;

        private static Shader FindInShaderBundle(string name)
        {
            // Returns null before ShaderEx has handed in a bundle, and for an empty name.
            if (s_ShaderBundle == null || string.IsNullOrEmpty(name))
                return null;
            if (s_BundleShaders == null)
            {
                s_BundleShaders = new Dictionary<string, Shader>();
                foreach (var s in s_ShaderBundle.LoadAllAssets<Shader>())
                    if (s != null && !s_BundleShaders.ContainsKey(s.name))
                        s_BundleShaders.Add(s.name, s);
                BootLog.Write("render", "ShaderEx.Find(" + name + "): sem port e nao carregado; "
                    + s_BundleShaders.Count + " shaders do shader.u3d indexados (desvio: so na primeira falta)");
            }
            Shader found;
            return s_BundleShaders.TryGetValue(name, out found) ? found : null;
        }

        // troca os materiais guardados em campos (Material e Material[]) de um asset recem-carregado
        private static void FixMaterialFields(Object asset)
        {
            int fixedCount = 0;
            // DeclaredOnly combined with the BaseType loop visits each field once. The loop stops
            // at MonoBehaviour or ScriptableObject, so Unity's own base fields are not scanned.
            // Only fields whose declared type is exactly Material or Material[] are touched.
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            for (var type = asset.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(ScriptableObject); type = type.BaseType)
            {
                foreach (var field in type.GetFields(flags))
                {
                    if (field.FieldType == typeof(Material))
                    {
                        var mat = field.GetValue(asset) as Material;
                        // Only materials for which FixMaterial returns true are counted. Nothing
                        // is logged when no field was changed.
                        if (mat != null && ShaderSwap.FixMaterial(mat))
                            fixedCount++;
                    }
                    else if (field.FieldType == typeof(Material[]))
                    {
                        var mats = field.GetValue(asset) as Material[];
                        if (mats != null)
                            foreach (var m in mats)
                                if (m != null && ShaderSwap.FixMaterial(m))
                                    fixedCount++;
                    }
                }
            }
            if (fixedCount > 0)
                BootLog.Write("render", asset.GetType().Name + " " + asset.name + ": " + fixedCount + " materiais de campo trocados na carga");
        }

        // diagnostico da UI: UICamera, renderers sob o Canvas e Graphics com stencil
        public static string UiStencilReport()
        {
            var sb = new StringBuilder();
            Camera ui = null;
            // The UI camera is found by its name "UICamera", which BuildLevel0Hierarchy gives it.
            // Without it, the viewport points are reported as zero.
            foreach (var c in Camera.allCameras) if (c.name == "UICamera") { ui = c; break; }
            var root = instance != null && instance.m_Main != null ? instance.m_Main.uiRoot : null;
            if (root == null)
                return "sem Canvas";
            System.Func<Vector3, string> vs = v =>
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0:0.###},{1:0.###},{2:0.###}]", v.x, v.y, v.z);
            // Builds a path relative to the Canvas, which is left out. For example, a renderer
            // under Canvas/Panel/Icon gives "Panel/Icon".
            System.Func<Transform, string> path = t =>
            {
                string p = t.name;
                for (var q = t.parent; q != null && q != root; q = q.parent)
                    p = q.name + "/" + p;
                return p;
            };
            if (ui != null)
                sb.Append("uiCamera{pos=").Append(vs(ui.transform.position)).Append(" ortho=")
                    .Append(ui.orthographicSize.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(" mask=0x").Append(ui.cullingMask.ToString("X")).Append("} ");
            sb.Append("uiRenderers[");
            int count = 0;
            foreach (var r in root.GetComponentsInChildren<Renderer>(false))
            {
                var m = r.sharedMaterial;
                string s = m != null && m.shader != null ? m.shader.name : "nil";
                // Particle renderers are skipped after their material has been read, so they never
                // enter the count.
                if (r is ParticleSystemRenderer) continue;
                var mf = r.GetComponent<MeshFilter>();
                var vpMin = ui != null ? ui.WorldToViewportPoint(r.bounds.min) : Vector3.zero;
                var vpMax = ui != null ? ui.WorldToViewportPoint(r.bounds.max) : Vector3.zero;
                if (count++ > 0) sb.Append("; ");
                sb.Append(path(r.transform)).Append(" mesh=").Append(mf != null && mf.sharedMesh != null ? mf.sharedMesh.name + vs(mf.sharedMesh.bounds.size) : "nil")
                  .Append(" shader=").Append(s).Append(" queue=").Append(m != null ? m.renderQueue : -1)
                  .Append(" stencil=").Append(m != null && m.HasProperty("_Stencil") ? m.GetFloat("_Stencil").ToString(System.Globalization.CultureInfo.InvariantCulture) : "-")
                  .Append(" lossy=").Append(vs(r.transform.lossyScale)).Append(" vpMin=").Append(vs(vpMin)).Append(" vpMax=").Append(vs(vpMax));
                // The list stops after 60 renderers and the stencil list after 40, which keeps a
                // capture file small on large UIs.
                if (count >= 60) { sb.Append("; ..."); break; }
            }
            sb.Append("] uiStencilGraphics[");
            count = 0;
            foreach (var g in root.GetComponentsInChildren<Graphic>(false))
            {
                if (!g.enabled) continue;
                var mat = g.materialForRendering;
                if (mat == null) continue;
                // Missing stencil properties read as -1. A material with op 0 and comp either 8 or
                // missing is skipped, as the inline note says.
                float op = mat.HasProperty("_StencilOp") ? mat.GetFloat("_StencilOp") : -1f;
                float comp = mat.HasProperty("_StencilComp") ? mat.GetFloat("_StencilComp") : -1f;
                float st = mat.HasProperty("_Stencil") ? mat.GetFloat("_Stencil") : -1f;
                if (op == 0f && (comp == 8f || comp == -1f)) continue; // sem stencil
                if (count++ > 0) sb.Append("; ");
                sb.Append(path(g.transform)).Append(" shader=").Append(mat.shader != null ? mat.shader.name : "nil")
                  .Append(" queue=").Append(mat.renderQueue).Append(" stencil=").Append(st).Append(" comp=").Append(comp).Append(" op=").Append(op);
                if (count >= 40) { sb.Append("; ..."); break; }
            }
            sb.Append("]");
            return sb.ToString();
        }

        // diagnostico de empilhamento da celula: por Graphic ativo, renderQueue + ZWrite do material + z do transform
        public static string CellGraphicsReport(Transform cell)
        {
            if (cell == null)
                return "sem celula";
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            foreach (var g in cell.GetComponentsInChildren<Graphic>(false))
            {
                if (!g.enabled) continue;
                var m = g.materialForRendering;
                // The helper returns "-" for a property the material lacks, so shaders without
                // depth or stencil settings still produce a line.
                System.Func<string, string> f = n => m != null && m.HasProperty(n) ? m.GetFloat(n).ToString("0.##", inv) : "-";
                string path = g.name;
                var t = g.transform.parent;
                // The walk stops at the cell's parent, so each path starts with the cell's own
                // name.
                while (t != null && t != cell.parent) { path = t.name + "/" + path; t = t.parent; }
                sb.Append(path).Append(" z=").Append(g.transform.position.z.ToString("0.##", inv))
                  .Append(" shader=").Append(m != null && m.shader != null ? m.shader.name : "nil")
                  .Append(" queue=").Append(m != null ? m.renderQueue : -1)
                  .Append(" ZWrite=").Append(f("_ZWrite")).Append(" ZTest=").Append(f("_ZTest"))
                  .Append(" stencil=").Append(f("_Stencil")).Append("/").Append(f("_StencilComp")).Append("; ");
            }
            return sb.Length > 0 ? sb.ToString() : "nenhum Graphic ativo";
        }

        // poda por tipo de componente: desativa os Graphic de uma subarvore (exceto o filho cujo nome for
        // "excetoFilho") para isolar o que pinta o mesmo bloco de coordenadas em tela. Hierarquia intacta.
        public static int SetGraphicsEnabled(Transform root, bool enabled, string excetoFilho)
        {
            if (root == null)
                return 0;
            int n = 0;
            // Inactive objects are included, so Graphics under disabled children are switched as
            // well.
            foreach (var g in root.GetComponentsInChildren<Graphic>(true))
            {
                bool skip = false;
                // A Graphic is skipped when it or any ancestor below root is named excetoFilho.
                // The root's own name is not checked.
                if (!string.IsNullOrEmpty(excetoFilho))
                    for (var t = g.transform; t != null && t != root; t = t.parent)
                        if (t.name == excetoFilho) { skip = true; break; }
                if (skip)
                    continue;
                // Only Graphics whose state actually changes are counted. For example, disabling a
                // subtree where 3 of 5 are already off returns 2.
                if (g.enabled != enabled) { g.enabled = enabled; n++; }
            }
            return n;
        }

        // heap managed, memoria nativa (Unity), bundles carregados e objetos por tipo
        public static string MemReport()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            int bundles = 0;
            foreach (var b in AssetBundle.GetAllLoadedAssetBundles()) bundles++;
            // Byte counts are divided by 1024×1024. For example, 52428800 bytes shows as 50.0MB.
            // GC.GetTotalMemory(false) reads the heap without forcing a collection.
            // FindObjectsOfTypeAll also counts loaded assets and inactive objects.
            return string.Format(inv,
                "mono={0:0.0}MB alocado={1:0.0}MB reservado={2:0.0}MB gc={3:0.0}MB bundles={4} texturas={5} malhas={6} materiais={7} gameobjects={8} cena={9} quadro={10}",
                UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() / (1024.0 * 1024.0),
                UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / (1024.0 * 1024.0),
                UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() / (1024.0 * 1024.0),
                System.GC.GetTotalMemory(false) / (1024.0 * 1024.0),
                bundles,
                Resources.FindObjectsOfTypeAll<Texture>().Length,
                Resources.FindObjectsOfTypeAll<Mesh>().Length,
                Resources.FindObjectsOfTypeAll<Material>().Length,
                Resources.FindObjectsOfTypeAll<GameObject>().Length,
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                Time.frameCount);
        }

        // componentes por nome de tipo: posicao, distancia da camera, filhos e os dois primeiros renderers
        public static string ComponentsReport(string typeName, int max)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            var cam = Camera.main;
            int n = 0;
            // Inactive objects are included. Types match by short name only, without namespace, so
            // same-named types from different namespaces are all listed.
            foreach (var mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (mb == null || mb.GetType().Name != typeName)
                    continue;
                // When the limit is reached, "..." is appended and the loop ends. The count in the
                // result prefix includes the match that triggered the cut-off.
                if (n++ >= max) { sb.Append("..."); break; }
                var tr = mb.transform;
                sb.Append(tr.name).Append(mb.isActiveAndEnabled ? "" : "(inativo)")
                  .Append(" pos=").Append(tr.position.ToString("F1"))
                  .Append(cam != null ? " dist=" + Vector3.Distance(cam.transform.position, tr.position).ToString("0.#", inv) : "")
                  .Append(" filhos=").Append(tr.childCount);
                int r = 0;
                foreach (var rd in tr.GetComponentsInChildren<Renderer>(false))
                {
                    // Only the first two active renderers under each object are described.
                    if (r++ >= 2) break;
                    var m = rd.sharedMaterial;
                    string alpha = "-";
                    if (m != null)
                    {
                        // alfa de tingimento do material
                        if (m.HasProperty("_Color")) { var c = m.GetColor("_Color"); alpha = c.a.ToString("0.##", inv); }
                        else if (m.HasProperty("_TintColor")) { var c = m.GetColor("_TintColor"); alpha = c.a.ToString("0.##", inv); }
                        if (m.HasProperty("_Alpha")) alpha += " _Alpha=" + m.GetFloat("_Alpha").ToString("0.##", inv);
                    }
                    // MaterialPropertyBlock sobrepoe o material compartilhado
                    if (rd.HasPropertyBlock())
                    {
                        var blk = new MaterialPropertyBlock();
                        rd.GetPropertyBlock(blk);
                        alpha = alpha + " bloco(_Color.a=" + blk.GetColor("_Color").a.ToString("0.##", inv) + ")";
                    }
                    sb.Append(" [").Append(rd.name).Append(" visivel=").Append(rd.isVisible)
                      .Append(" ").Append(m != null && m.shader != null ? m.shader.name : "nil")
                      .Append(" alfa=").Append(alpha).Append("]");
                }
                sb.Append("; ");
            }
            return n == 0 ? "nenhum " + typeName : n + "x " + sb;
        }

        /// <summary>
        /// Does nothing before Awake has set the instance. A negative quitCode captures without
        /// quitting.
        /// </summary>
        public static void Capture(string name, int quitCode)
        {
            if (instance == null)
                return;
            instance.StartCoroutine(instance.CaptureRoutine(name, quitCode));
        }

        private System.Collections.IEnumerator CaptureRoutine(string name, int quitCode)
        {
            // Waiting for the end of the frame lets the screenshot include everything rendered in
            // this frame.
            yield return new WaitForEndOfFrame();
            // captura so com -mhShot; sem ele nao grava arquivo
            string dir = m_Config.shotDir;
            try
            {
                // Without a shot directory, the exception goes to the catch below. It is logged
                // there, and a requested quit still happens.
                if (string.IsNullOrEmpty(dir))
                    throw new System.InvalidOperationException("sem -mhShot");
                Directory.CreateDirectory(dir);
                // Each capture writes name.png, name.ui.json and name.render.json into the same
                // directory, replacing files of the same name.
                string pngPath = Path.Combine(dir, name + ".png");
                Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                try
                {
                    File.WriteAllBytes(pngPath, tex.EncodeToPNG());
                    BootLog.Write("shot", pngPath + " (" + tex.width + "x" + tex.height + ")");
                }
                finally
                {
                    // The screenshot texture is destroyed even when encoding or writing throws, so
                    // repeated captures do not leak textures.
                    Destroy(tex);
                }
                // instrumentacao de UI: descricao de cada elemento ativo do Canvas
                var sb = new StringBuilder("[");
                var canvasRoot = transform.Find("Canvas");
                bool first = true;
                if (canvasRoot != null)
                    foreach (Transform child in canvasRoot)
                    {
                        if (!child.gameObject.activeInHierarchy)
                            continue;
                        if (!first) sb.Append(",\n");
                        first = false;
                        sb.Append(UiRender.Describe(child.gameObject));
                    }
                sb.Append("]");
                File.WriteAllText(Path.Combine(dir, name + ".ui.json"), sb.ToString());
                // diagnostico de render: shaders sem suporte na plataforma e trocas do ShaderSwap
                File.WriteAllText(Path.Combine(dir, name + ".render.json"), DescribeRender());
            }
            catch (System.Exception ex)
            {
                BootLog.Write("error", "captura " + name + ": " + ex.Message);
            }
            // The quit runs after the try and catch, so a failed capture still ends the run when a
            // code was given.
            if (quitCode >= 0) Quit(quitCode);
        }

        private static void InitEncryption()
        {
            // Both tables load from Resources. A missing resource or an unexpected JSON shape
            // throws, and Awake stops before Main is created.
            var tbl = (Json.Deserialize(Resources.Load<TextAsset>("MinoNoData/encryption-tables").text) as Dictionary<string, object>);
            var repl = (Json.Deserialize(Resources.Load<TextAsset>("MinoNoData/replace-map").text) as Dictionary<string, object>);
            var cipher = new Dictionary<char, string[]>();
            foreach (var kv in (Dictionary<string, object>)tbl["encryptDic"])
            {
                var clist = (string)kv.Value;
                string[] outs = new string[clist.Length];
                for (int i = 0; i < clist.Length; i++)
                    outs[i] = clist[i].ToString();
                // Only the first character of each key is used, and the value string is split into
                // one-character strings. For example, key "x" with value "abc" maps 'x' to
                // ["a","b","c"].
                cipher[kv.Key[0]] = outs;
            }
            var decipher = new Dictionary<char, char>();
            foreach (var kv in (Dictionary<string, object>)tbl["deencryptDic"])
                decipher[kv.Key[0]] = ((string)kv.Value)[0];
            var pairs = new List<KeyValuePair<string, string>>();
            // The pairs are kept as a list in their stored order, so Encryption receives them in
            // the same sequence as in the file.
            foreach (List<object> p in ((List<object>)repl["pairs_in_insertion_order"]))
                pairs.Add(new KeyValuePair<string, string>((string)p[0], (string)p[1]));
            Encryption.Init(cipher, decipher, pairs);
            BootLog.Write("boot", "Encryption: " + cipher.Count + " cifras, " + decipher.Count + " decifras, " + pairs.Count + " pares do ReplaceValue");
        }

        private void BuildLevel0Hierarchy()
        {
            // The root GameObject is named "Main", and the cameras, Canvas and EventSystem are
            // created as its children.
            gameObject.name = "Main";

            // cameras: mundo 3D (Main Camera) e UI ortografica (UICamera), empilhadas no URP
            var main = new GameObject("Main Camera").AddComponent<Camera>();
            main.transform.SetParent(transform, false);
            main.transform.localPosition = new Vector3(0f, 1f, -10f);
            main.gameObject.tag = "MainCamera";
            main.clearFlags = CameraClearFlags.SolidColor;
            // fundo transparente
            main.backgroundColor = new Color(0f, 0f, 0f, 0f);
            // ~32 clears bit 5 only, so the world camera draws every layer except layer 5.
            main.cullingMask = ~32;
            main.depth = -1f;
            main.fieldOfView = 60f;
            main.nearClipPlane = 0.3f;
            main.farClipPlane = 1000f;
            main.gameObject.AddComponent<Animator>();

            // The UI camera sits on the UI layer and culls everything else. It clears only depth,
            // so it draws over the world camera's image, and its depth of 0 orders it after the
            // main camera's -1.
            var ui = new GameObject("UICamera").AddComponent<Camera>();
            ui.gameObject.layer = UiRender.UiLayer;
            ui.transform.SetParent(transform, false);
            ui.transform.localPosition = new Vector3(640f, 360f, 0f);
            ui.clearFlags = CameraClearFlags.Depth;
            ui.backgroundColor = new Color(49f / 255f, 77f / 255f, 121f / 255f, 0f);
            ui.cullingMask = 1 << UiRender.UiLayer;
            ui.orthographic = true;
            ui.orthographicSize = 5f;
            ui.depth = 0f;
            ui.nearClipPlane = 0.3f;
            ui.farClipPlane = 1000f;
            // Under URP, the depth values alone do not layer cameras, so the UI camera is also
            // added to the main camera's stack.
            StackUiCameraIfUrp(main, ui);

            var canvasGo = new GameObject("Canvas", new System.Type[] { typeof(RectTransform) });
            canvasGo.layer = UiRender.UiLayer;
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            // ScreenSpaceCamera mode renders the Canvas through the UI camera. At a plane distance
            // of 100 it stays inside that camera's 0.3 to 1000 clip range.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = ui;
            canvas.planeDistance = 100f;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            // Expand mode scales by the smaller of the two screen-to-reference ratios. For
            // example, at 1920×1080 the scale is min(1920/1334, 1080/750) ≈ 1.439, which gives a
            // Canvas about 1334×750. SyncLuaScreenWidth compares against this Canvas width.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1334f, 750f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            scaler.matchWidthOrHeight = 1f;
            scaler.referencePixelsPerUnit = 100f;
            // The raycaster lets the EventSystem created below deliver pointer events to the
            // Canvas's UI elements.
            canvasGo.AddComponent<GraphicRaycaster>();

            // luz da UI (layer 5) dentro do Canvas
            var bkLight = new GameObject("LightToUI", new System.Type[] { typeof(RectTransform) });
            bkLight.layer = UiRender.UiLayer;
            bkLight.transform.SetParent(canvasGo.transform, false);
            var light = bkLight.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.5f;
            // The directional light affects only objects on the UI layer, so the world scene is
            // not lit by it.
            light.cullingMask = 1 << UiRender.UiLayer;

            var adapter = new GameObject("Adapter_WindowCanvasUI", new System.Type[] { typeof(RectTransform), typeof(CanvasRenderer) });
            adapter.layer = UiRender.UiLayer;
            var adapterRect = (RectTransform)adapter.transform;
            adapterRect.SetParent(canvasGo.transform, false);
            // Anchors from 0 to 1 with a zero sizeDelta stretch the adapter over the whole Canvas.
            adapterRect.anchorMin = Vector2.zero;
            adapterRect.anchorMax = Vector2.one;
            adapterRect.sizeDelta = Vector2.zero;

            var eventSystem = new GameObject("EventSystem",
                new System.Type[] { typeof(EventSystem), typeof(StandaloneInputModule) });
            eventSystem.transform.SetParent(transform, false);

            // Empty children created by name only. Nothing here adds components to them.
            var callback = new GameObject("(Android_Callback)");
            callback.transform.SetParent(transform, false);

            var titleEnd = new GameObject("TitleEndTrans");
            titleEnd.transform.SetParent(transform, false);
        }

        private static void StackUiCameraIfUrp(Camera main, Camera ui)
        {
            // The URP type is resolved by reflection, so the code builds and runs without the URP
            // package. It returns when the type is missing or no render pipeline asset is set.
            System.Type urp = System.Type.GetType("UnityEngine.Rendering.Universal.UniversalAdditionalCameraData, Unity.RenderPipelines.Universal.Runtime");
            if (urp == null || UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline == null)
                return;
            try
            {
                // Existing camera data components are reused, so a second call adds neither
                // duplicates nor a second stack entry.
                Component uiData = ui.gameObject.GetComponent(urp) ?? ui.gameObject.AddComponent(urp);
                Component mainData = main.gameObject.GetComponent(urp) ?? main.gameObject.AddComponent(urp);
                var renderType = urp.GetProperty("renderType");
                // Value 1 of URP's CameraRenderType is Overlay, which is the render type a camera
                // needs before it can join another camera's stack.
                renderType.SetValue(uiData, System.Enum.ToObject(renderType.PropertyType, 1));
                var stack = urp.GetProperty("cameraStack").GetValue(mainData) as System.Collections.Generic.List<Camera>;
                if (stack != null && !stack.Contains(ui))
                    stack.Add(ui);
            }
            catch (System.Exception ex) { BootLog.Write("warn", "pilha de cameras URP: " + ex.Message); }
        }

        float IMainBehaviourHost.time { get { return Time.time; } }
        float IMainBehaviourHost.unscaledTime { get { return Time.unscaledTime; } }
        void IMainBehaviourHost.DontDestroyOnLoad(object target)
        {
            // The target argument is ignored, and the whole root GameObject survives scene loads.
            DontDestroyOnLoad(gameObject);
        }
        void IMainBehaviourHost.AddLowMemory(System.Action callback)
        {
            // The handler is added to Unity's static low-memory event and is never removed.
            Application.lowMemory += () => callback();
        }
        void IMainBehaviourHost.AddSceneLoaded(System.Action<string, int> callback)
        {
            // Each call adds another sceneLoaded handler. The load mode is passed to the callback
            // as its integer value.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => callback(scene.name, (int)mode);
        }
        void IMainBehaviourHost.SetVSyncCount(int value)
        {
            QualitySettings.vSyncCount = value;
        }
        void IMainBehaviourHost.SetRunInBackground(bool value)
        {
            Application.runInBackground = value;
        }
        void IMainBehaviourHost.SetTargetFrameRate(int value)
        {
            Application.targetFrameRate = value;
        }
        void IMainBehaviourHost.SetSleepTimeout(int value)
        {
            Screen.sleepTimeout = value;
        }
        void IMainBehaviourHost.Invoke(string methodName, float time, System.Action call)
        {
            // The method name is ignored, and the call runs on a coroutine of this component, so
            // destroying the component cancels calls still pending.
            StartCoroutine(InvokeLater(time, call));
        }
        private static System.Collections.IEnumerator InvokeLater(float time, System.Action call)
        {
            // WaitForSeconds uses scaled time, so a time scale of 0 holds the call back until time
            // runs again.
            yield return new WaitForSeconds(time);
            call();
        }
        void IMainBehaviourHost.SetRequireDepthTexture(bool value)
        {
            var rp = UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline;
            // The render pipeline asset's property is set by reflection. Nothing happens when
            // there is no pipeline or the property is missing or read-only.
            var p = rp == null ? null : rp.GetType().GetProperty("supportsCameraDepthTexture");
            if (p != null && p.CanWrite)
                p.SetValue(rp, value);
        }
        UnityEngine.Coroutine IMainBehaviourHost.StartCoroutine(System.Collections.IEnumerator routine)
        {
            return StartCoroutine(routine);
        }
        void IMainBehaviourHost.StopCoroutine(UnityEngine.Coroutine routine)
        {
            // A null handle is ignored, because Unity's StopCoroutine does not accept null.
            if (routine != null)
                StopCoroutine(routine);
        }
        /// <summary>
        /// Gives the engine's coroutine runner, set in WireEngineSeams, the same behaviour as the
        /// Main host: coroutines start on this component.
        /// </summary>
        UnityEngine.Coroutine ICoroutineRunner.StartCoroutine(System.Collections.IEnumerator routine)
        {
            return StartCoroutine(routine);
        }
        void ICoroutineRunner.StopCoroutine(UnityEngine.Coroutine routine)
        {
            if (routine != null)
                StopCoroutine(routine);
        }
    }
}
