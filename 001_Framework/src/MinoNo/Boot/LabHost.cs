/*
 * Reads lab.json to learn the edge address, the game host and the account credentials, then
 * rewrites every outgoing http or https URL to edgeBase + "/__host/" + lowercased host + path. Map
 * does this in C#, and InstallLuaHooks does it in Lua through a UnityWebRequest proxy.
 * FetchVersionConfig must finish before GetVersionConfig returns anything but null, and it also
 * applies the TLS settings from that JSON. Resource versions come from BootConfig or the package
 * version, and a local version is saved under the persistent data path. Login runs as a coroutine
 * on the runner and rereads the password file on each attempt. The static Lua installers trace
 * asset loads and stub missing CS types and members.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using UnityEngine;
using XLua;

namespace MinoNo.Boot
{
    /// <summary>
    /// IPCPlatformHost do laboratório: responde ao cliente com a config, as URLs e as versões
    /// do host da lab, tudo servido através do edge.
    /// </summary>
    public sealed class LabHost : IPCPlatformHost, IPCPlatformInstallVersion
    {
        /// <summary>
        /// Built once in the constructor and has no trailing slash, so Map and the Lua map append
        /// "/__host/" directly.
        /// </summary>
        public readonly string edgeBase;   // http://<edge_host>:<edge_port>  (raiz do edge, com /__host/)
        /// <summary>
        /// Host put into every https URL this class builds; Map turns such a URL into an edge URL
        /// whose path is keyed by this host.
        /// </summary>
        public readonly string host;

        /// <summary>
        /// File name, under the persistent data path, that stores the resource version of the last
        /// successful update.
        /// </summary>
        const string CurApkFile = "minono_curapkversion.txt";

        /// <summary>
        /// BootConfig key LabConfigPath overrides the path; it is appended to host both for the
        /// download and for GetHotUpdateConfigUrl.
        /// </summary>
        public static string ConfigPath => BootConfig.Get("LabConfigPath",
            "/gameConfigs/android/wuxianjindan_1201/Version.json");

        // /res/<plataforma>/; o padrao segue onde o APK roda de verdade.
        public static string ResPlatformDir => BootConfig.Get("ResDir",
            Application.platform == RuntimePlatform.Android ? "android-u6" : "win64");

        readonly string m_Account;
        /// <summary>
        /// Resolved in the constructor but read only when a login or LabPassword needs it, so edits
        /// to the file apply to the next login.
        /// </summary>
        readonly string m_PasswordFile;

        /// <summary>
        /// Used only to start the login coroutine, since UnityWebRequest has to be driven by a
        /// MonoBehaviour.
        /// </summary>
        readonly MonoBehaviour m_Runner;
        /// <summary>
        /// Stays null until FetchVersionConfig succeeds.
        /// </summary>
        string m_VersionConfig;
        /// <summary>
        /// Filled by ResUpdateSuccess, or lazily from disk by CurApkVersion.
        /// </summary>
        string m_CurApkVersion;

        /// <summary>
        /// When false, GetResUpdateUrl returns an empty string and the saved version file is not
        /// read; a version already set by ResUpdateSuccess is still returned.
        /// </summary>
        public bool hotUpdate;

        public LabHost(string labDir, MonoBehaviour runner)
        {
            m_Runner = runner;
            // The as cast yields null both for invalid JSON and for a top-level value that is not
            // an object, and the next line turns that into InvalidDataException.
            var cfg = MiniJSON.Json.Deserialize(File.ReadAllText(Path.Combine(labDir, "lab.json")))
                as System.Collections.Generic.Dictionary<string, object>;
            if (cfg == null) throw new InvalidDataException("lab.json invalido em " + labDir);

            object eh;
            // A missing, null or empty edge_host falls back to the loopback address.
            string edgeHost = cfg.TryGetValue("edge_host", out eh) && eh != null && Convert.ToString(eh).Length > 0
                ? Convert.ToString(eh) : "127.0.0.1";
            // edge_port and host are required; the indexer throws KeyNotFoundException when either
            // key is absent.
            edgeBase = "http://" + edgeHost + ":" + Convert.ToInt32(cfg["edge_port"]);
            host = Convert.ToString(cfg["host"]);

            object aa, ap;
            // LabAccount=console escolhe a conta do diretorio e o password_file
            bool autoLogin = cfg.TryGetValue("auto_account", out aa) && aa != null
                          && cfg.TryGetValue("auto_password_file", out ap)
                          && !string.Equals(BootConfig.Get("LabAccount", "auto"), "console", StringComparison.OrdinalIgnoreCase);
            // autoLogin needs a non-null auto_account, an auto_password_file key, and LabAccount
            // not equal to "console" in any case; the default "auto" therefore picks the auto
            // pair, and otherwise account and password_file must exist.
            m_Account = Convert.ToString(autoLogin ? aa : cfg["account"]);
            m_PasswordFile = Convert.ToString(autoLogin ? cfg["auto_password_file"] : cfg["password_file"]);
            // caminho relativo ou inexistente no aparelho: usa o .txt de mesmo nome ao lado do lab.json
            if (!Path.IsPathRooted(m_PasswordFile) || !File.Exists(m_PasswordFile))
                m_PasswordFile = Path.Combine(labDir, Path.GetFileName(m_PasswordFile));
        }

        /// <summary>Transforma URLs externas na URL equivalente do edge.</summary>
        public string Map(string url)
        {
            // Relative URLs and schemes other than http and https come back unchanged.
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https"))
                return url;
            // Port, scheme and fragment are dropped, the host is lowercased and PathAndQuery is
            // kept; host "A.B" with path "/x?y=1" becomes edgeBase + "/__host/a.b/x?y=1".
            return edgeBase + "/__host/" + u.Host.ToLowerInvariant() + u.PathAndQuery;
        }

        /// <summary>
        /// Baixa o Version.json do edge, com novas tentativas enquanto o edge não responde,
        /// e aplica a configuração de TLS que ele traz.
        /// </summary>
        public void FetchVersionConfig()
        {
            // O edge pode ainda não estar escutando.
            const int attempts = 15;
            // The loop has no condition and ends by break on success or by rethrow on the 15th
            // failure; the 14 sleeps of 2 s block the calling thread for up to about 28 s plus
            // request time.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // A fresh WebClient per attempt, disposed by using; UTF-8 is set so non-ASCII
                    // JSON decodes correctly.
                    using (var wc = new WebClient())
                    {
                        wc.Encoding = System.Text.Encoding.UTF8;
                        // The https URL only serves as input to Map; the request itself goes to
                        // the edge.
                        m_VersionConfig = wc.DownloadString(Map("https://" + host + ConfigPath));
                    }
                    break;
                }
                catch (WebException e)
                {
                    // Only WebException is retried; any other exception leaves at once.
                    if (attempt >= attempts) throw;
                    BootLog.Write("lab", "launcher: edge indisponivel (" + e.Message
                        + "); nova tentativa " + (attempt + 1) + "/" + attempts + " em 2 s");
                    Thread.Sleep(2000);
                }
            }
            BootLog.Write("lab", "launcher: Version.json baixado do edge (" + m_VersionConfig.Length + " bytes)");
            // The TLS settings are applied only after a successful download.
            Framework.TcpTlsConfig.Apply(m_VersionConfig, true, m => BootLog.Write("lab", m));
        }

        public string PackageVersion => "1.1.129";
        public string GetVersionConfig() => m_VersionConfig;
        /// <summary>
        /// Returned in its external form, without Map.
        /// </summary>
        public string GetHotUpdateConfigUrl() => "https://" + host + ConfigPath;
        /// <summary>
        /// The trailing slash lets callers append a file path directly.
        /// </summary>
        public string GetResUpdateUrl() => hotUpdate ? "https://" + host + "/res/" + ResPlatformDir + "/" : "";
        public string GetServerResVersion() => PackageVersion + ".0";
        // sem versao local gravada, vale a versao embutida
        public string GetLocalResVersion()
        {
            if (CurApkVersion == null) return GetInstallResVersion();
            return CurApkVersion + ".0";
        }
        public string GetInstallResVersion()
        {
            // ResVersion = versão embutida; vazia usa a versão do pacote.
            string r = BootConfig.Get("ResVersion", "");
            return (string.IsNullOrEmpty(r) ? PackageVersion : r) + ".0";
        }
        // o cliente grava onde o GetLocalResVersion le
        public void ResUpdateSuccess(string version)
        {
            // Memory is set before the write, so the new version holds for this session even if
            // the disk write fails; the log line below is written either way.
            m_CurApkVersion = version;
            try { File.WriteAllText(CurApkPath, version); }
            catch (Exception e) { BootLog.Write("error", "ResUpdateSuccess: " + e.Message); }
            BootLog.Write("hotupdate", "ResUpdateSuccess(" + version + "): versao local gravada em " + CurApkPath);
        }
        // a versao local mora na pasta persistente do player
        static string CurApkPath
            => Engine.EngineHost.paths.persistentDataPath.TrimEnd('/') + "/" + CurApkFile;

        string CurApkVersion
        {
            get
            {
                // The file is read at most once and then cached trimmed; while it is absent, the
                // check repeats on each call.
                if (m_CurApkVersion == null && hotUpdate && File.Exists(CurApkPath))
                    m_CurApkVersion = File.ReadAllText(CurApkPath).Trim();
                return m_CurApkVersion;
            }
        }
        public string GetSystemLanguage() => "en";
        string m_Clipboard = "";
        /// <summary>
        /// Null is stored as an empty string, and the same text goes to the system clipboard.
        /// </summary>
        public void CopyText(string text) { m_Clipboard = text ?? ""; GUIUtility.systemCopyBuffer = m_Clipboard; }
        public long GetSystemAvailableMemory() => SystemMemoryKB.Available();

        public string LabAccount() => m_Account;
        /// <summary>
        /// Reads the file on each call without caching, and throws if the file is missing.
        /// </summary>
        public string LabPassword() => File.ReadAllText(m_PasswordFile).Trim();

        // pede a identidade de laboratorio ao host e entrega ao callback do cliente o JSON de login
        public void RequestLogin(Action<string> onSdkLoginJson) => m_Runner.StartCoroutine(Identity(onSdkLoginJson));

        /// <summary>
        /// Logs and ends without calling onSdkLoginJson when the transport fails, when the body is
        /// not a JSON object, or when it holds an errno key.
        /// </summary>
        System.Collections.IEnumerator Identity(Action<string> onSdkLoginJson)
        {
            // Read again on each login, so a changed password file applies without restart.
            string pass = File.ReadAllText(m_PasswordFile).Trim();   // FRESCO a cada login
            var form = new UnityEngine.WWWForm();
            form.AddField("account", m_Account);
            form.AddField("password", pass);
            // The identity URL is routed through Map to the edge; using disposes the request on
            // both normal exit and yield break.
            using (var req = UnityEngine.Networking.UnityWebRequest.Post(Map("https://" + host + "/lab/identity"), form))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                {
                    BootLog.Write("error", "MuInterfacePC.Login (lab): identidade falhou: " + req.error);
                    yield break;
                }
                var d = MiniJSON.Json.Deserialize(req.downloadHandler.text)
                    as System.Collections.Generic.Dictionary<string, object>;
                if (d == null || d.ContainsKey("errno"))
                {
                    BootLog.Write("error", "MuInterfacePC.Login (lab): rejeitado " + req.downloadHandler.text);
                    yield break;
                }
                // Renames userId to userid and keeps the other key names; keys absent from the
                // response become null through Pick and are serialized as null.
                var o = new System.Collections.Generic.Dictionary<string, object>();
                o["userid"] = Pick(d, "userId"); o["name"] = Pick(d, "name");
                o["token"] = Pick(d, "token");   o["time"] = Pick(d, "time"); o["pid"] = Pick(d, "pid");
                o["gid"] = Pick(d, "gid"); o["opName"] = Pick(d, "opName"); o["ext"] = Pick(d, "ext");
                BootLog.Write("lab", "MuInterfacePC.Login: identidade de laboratorio (uid " + o["userid"] + ") -> MUCallback.OnAndroidLoginSuc");
                onSdkLoginJson(MiniJSON.Json.Serialize(o));
            }
        }
        /// <summary>
        /// Returns null instead of throwing when the key is absent.
        /// </summary>
        static object Pick(System.Collections.Generic.Dictionary<string, object> d, string k)
        { object v; return d.TryGetValue(k, out v) ? v : null; }

        // só o laboratório reescreve URLs
        public void InstallLuaHooks(LuaEnv env)
        {
            // In this interpolated string, doubled braces become literal Lua braces, and edgeBase
            // is placed inside a single-quoted Lua literal. The Lua map skips the port, lowercases
            // the host and turns an empty rest into "/", so a URL with host "A.B" and nothing
            // after it maps to edge .. "/__host/a.b/". The proxy maps the URL for Get, Post, Put,
            // Head, Delete and for constructor calls, and forwards every other member to the real
            // type through __index. rawset replaces the namespace entry directly, and the global
            // minono_lab_map exposes the same mapping.
            env.DoString($@"
local edge = '{edgeBase}'
local UWR = CS.UnityEngine.Networking.UnityWebRequest
local function map(url)
  if type(url) ~= 'string' then return url end
  local host, rest = url:match('^https?://([^/:]+)[^/]*(.*)$')
  if not host then return url end
  if rest == '' then rest = '/' end
  return edge .. '/__host/' .. host:lower() .. rest
end
local proxy = setmetatable({{
  Get = function(url, ...) return UWR.Get(map(url), ...) end,
  Post = function(url, ...) return UWR.Post(map(url), ...) end,
  Put = function(url, ...) return UWR.Put(map(url), ...) end,
  Head = function(url, ...) return UWR.Head(map(url), ...) end,
  Delete = function(url, ...) return UWR.Delete(map(url), ...) end,
}}, {{__index = UWR, __call = function(_, url, ...) return UWR(map(url), ...) end}})
rawset(CS.UnityEngine.Networking, 'UnityWebRequest', proxy)
minono_lab_map = map
", "minono_lab_http");
        }

        public static void InstallAssetTrace(LuaEnv env)
        {
            // Replaces eight ResourceManager entry points with wrappers that log under "asset"
            // with tostring(path) and then forward all arguments and results to the captured
            // original.
            env.DoString(@"
local RM = CS.Framework.ResourceManager
local log = CS.MinoNo.Boot.BootLog.Write
for _, name in ipairs({'LoadAsset', 'LoadAssetAsync', 'Instantiate', 'InstantiateAsync', 'LoadScene', 'LoadSceneAsync', 'LoadBundle', 'LoadBundleAsync'}) do
  local f = RM[name]
  rawset(RM, name, function(path, ...)
    log('asset', name .. ' ' .. tostring(path))
    return f(path, ...)
  end)
end
", "minono_asset_trace");
        }

        /// <summary>
        /// In permissive mode a failed CS type lookup is logged and answered with a stub; otherwise
        /// it is logged and the error is rethrown. Stubs are forgiving. Indexing one creates and
        /// caches a child stub, and keys like isX or hasX read as false. Calls named Is, Has, Check
        /// or TryGet return false, names ending in Count return 0, and other calls return a stub.
        /// Arithmetic and length give 0, and comparisons with a stub are false. Members are stubbed
        /// only when the current type lacks them and the original type had them; engine types keep
        /// the nil result. The weak-keyed table and the __minono mark keep each class and each
        /// metatable from being wrapped twice.
        /// </summary>
        public static void InstallMissingTypeHook(LuaEnv env, bool permissive) => env.DoString(@"
local permissive = " + (permissive ? "true" : "false") + @"
local mt = getmetatable(CS)
local orig = mt.__call
local missing = CS.MinoNo.Boot.BootLog.Missing
local has_member = CS.MinoNo.Boot.BootLog.HasMember
local orig_has = CS.MinoNo.Boot.BootLog.OriginalHas
local STUB = {}
local stub_mt = {}
local function new_stub(path) return setmetatable({[STUB] = path}, stub_mt) end
stub_mt.__index = function(t, k)
  local path = rawget(t, STUB) .. '.' .. tostring(k)
  if type(k) == 'string' and (k:match('^is%u') or k:match('^has%u')) then return false end
  local v = new_stub(path)
  rawset(t, k, v)
  return v
end
stub_mt.__newindex = rawset
stub_mt.__call = function(self, ...)
  local path = rawget(self, STUB)
  local name = path:match('([%w_]+)$') or ''
  missing(path .. '()')
  if name:match('^Is%u') or name:match('^Has%u') or name:match('^Check') or name:match('^TryGet') then return false end
  if name:match('Count$') then return 0 end
  return new_stub(path .. '()')
end
local function zero() return 0 end
-- tipos da ENGINE (UnityEngine.*, System.*) estao completos: membro inexistente e o comportamento normal do xLua (nil),
-- e o Lua do jogo depende disso (UIControl.lua: `if self.inputField and self.inputField.onValueChanged` sobre um Button).
-- So os tipos do JOGO (ainda em porte) recebem o objeto permissivo.
local function engine_type(fqn)
  return fqn:sub(1, 12) == 'UnityEngine.' or fqn:sub(1, 7) == 'System.'
end
stub_mt.__add, stub_mt.__sub, stub_mt.__mul, stub_mt.__div, stub_mt.__unm = zero, zero, zero, zero, zero
stub_mt.__concat = function(a, b) return tostring(a) .. tostring(b) end
stub_mt.__tostring = function(t) return 'stub:' .. rawget(t, STUB) end
stub_mt.__len = zero
stub_mt.__eq = function() return false end
stub_mt.__lt = function() return false end
stub_mt.__le = function() return false end
-- membros estaticos inexistentes de tipos REAIS (ex.: MonoBehaviour gerado so com o layout): stub registrado
local orig_index = mt.__index
local wrapped = setmetatable({}, {__mode = 'k'})
local function wrap_class(cls, fqn)
  if not permissive or wrapped[cls] then return end
  wrapped[cls] = true
  local m = getmetatable(cls)
  if type(m) ~= 'table' then return end
  local oi = m.__index
  m.__index = function(t, k)
    local v
    if type(oi) == 'function' then v = oi(t, k) elseif type(oi) == 'table' then v = oi[k] end
    if v == nil and type(k) == 'string' and k ~= 'UnderlyingSystemType' and k:sub(1, 2) ~= '__'
       and not engine_type(fqn) and not has_member(fqn, k) and orig_has(fqn, k) then
      missing(fqn .. '.' .. k .. ' [membro]')
      return new_stub(fqn .. '.' .. k)
    end
    return v
  end
end
-- o mesmo para membros de INSTANCIA (metatable do tipo no registro; chamado pelo C# a cada tipo registrado)
minono_wrap_obj_meta = function(meta, fqn)
  if type(meta) ~= 'table' or rawget(meta, '__minono') then return end
  local oi = rawget(meta, '__index')
  if type(oi) ~= 'function' then return end
  rawset(meta, '__minono', true)
  rawset(meta, '__index', function(o, k)
    local okIdx, v = pcall(oi, o, k)
    if not okIdx then
      -- diagnostico: qual membro de qual tipo falhou dentro do indexador do xLua (o erro segue para o Lua)
      missing(fqn .. ':' .. tostring(k) .. ' [erro no indexador: ' .. tostring(v):sub(1, 120) .. ']')
      error(v, 2)
    end
    if v == nil and type(k) == 'string' and k:sub(1, 2) ~= '__' and not engine_type(fqn) and not has_member(fqn, k)
       and orig_has(fqn, k) then
      missing(fqn .. ':' .. k .. ' [membro]')
      return new_stub(fqn .. ':' .. k)
    end
    return v
  end)
  -- atribuicao: o xLua lanca 'cannot set X, no such field'. Se o tipo ORIGINAL tem o membro (ainda nao portado, ex.:
  -- CSMultiLabel.text do HUD), registra e ignora, como o cliente de console; senao o erro normal segue.
  local oni = rawget(meta, '__newindex')
  if type(oni) == 'function' then
    rawset(meta, '__newindex', function(o, k, v)
      local ok, err = pcall(oni, o, k, v)
      if ok then return end
      if type(k) == 'string' and not engine_type(fqn) and not has_member(fqn, k) and orig_has(fqn, k) then
        missing(fqn .. ':' .. k .. ' [atribuicao]')
        return
      end
      error(err, 2)
    end)
  end
end
mt.__index = function(self, key)
  local v = orig_index(self, key)
  if type(v) == 'table' and rawget(v, '.fqn') == nil then
    local fqn = rawget(self, '.fqn')
    wrap_class(v, (fqn and fqn .. '.' or '') .. tostring(key))
  end
  return v
end
mt.__call = function(self, ...)
  local ok, r = pcall(orig, self, ...)
  if ok then return r end
  local fqn = rawget(self, '.fqn')
  missing(fqn)
  if not permissive then error(r, 2) end
  return new_stub(fqn .. '()')
end
minono_is_stub = function(v) return type(v) == 'table' and rawget(v, STUB) ~= nil end
", "minono_missing_types");
    }
}
