using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Framework;
using UnityEngine;
using XLua;

namespace MinoNo.Boot
{
    /// <summary>
    /// IPCPlatformHost da producao: o Version.json vem do portal (-mhProdHost, -mhProdConfigPath)
    /// e as URLs do portal padrao passam a apontar para o host configurado.
    /// </summary>
    public sealed class ProdHost : IPCPlatformHost, IPCPlatformInstallVersion
    {
        /// <summary>Host do portal que o Version.json e o Lua usam; Map troca pelo configurado.</summary>
        public const string DefaultHost = "game.portal.example";

        /// <summary>User-Agent das requisicoes do cliente ao portal.</summary>
        public static string UserAgent => "MinoNo/" + Application.version + " (" + Application.platform + ")";

        readonly BootConfig m_Config;
        string m_VersionConfig;

        public ProdHost(BootConfig config, MinoNoBoot boot)
        {
            m_Config = config;
        }

        /// <summary>URL do Version.json no portal.</summary>
        public string ConfigUrl => "https://" + m_Config.prodHost + m_Config.prodConfigPath;

        /// <summary>Raiz do hot-update no portal (ServerVersions.txt e os bundles).</summary>
        public string VersionUrl => "https://" + m_Config.prodHost + "/res/" + LabHost.ResPlatformDir + "/";

        /// <summary>
        /// Baixa o Version.json do portal (uma tentativa; falha lanca) e aplica o tcpTls dele.
        /// Em producao o pin nao vale: so a cadeia e o nome do sistema.
        /// </summary>
        public void FetchVersionConfig()
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            {
                http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
                m_VersionConfig = http.GetStringAsync(ConfigUrl).GetAwaiter().GetResult();
            }
            BootLog.Write("prod", "Version.json baixado de " + ConfigUrl + " (" + m_VersionConfig.Length + " bytes)");
            TcpTlsConfig.Apply(m_VersionConfig, false, m => BootLog.Write("prod", m));
        }

        /// <summary>URLs do portal padrao vao para o host configurado; as demais ficam como vieram.</summary>
        public string Map(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https")
                || !string.Equals(u.Host, DefaultHost, StringComparison.OrdinalIgnoreCase))
                return url;
            return u.Scheme + "://" + m_Config.prodHost + u.PathAndQuery;
        }

        /// <summary>Guarda do TCP do jogo no ensaio (-mhDryRun): so conexoes locais passam.</summary>
        public bool AllowTcp(string host, int port)
        {
            bool local = string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || (System.Net.IPAddress.TryParse(host, out var ip) && System.Net.IPAddress.IsLoopback(ip));
            if (!local)
                BootLog.Write("prod", "ensaio: TCP do jogo " + host + ":" + port + " RECUSADO (-mhDryRun)");
            return local;
        }

        /// <summary>As URLs do portal pedidas pelo Lua (UnityWebRequest) passam pelo Map.</summary>
        public void InstallLuaHooks(LuaEnv env)
        {
            env.DoString(@"
local UWR = CS.UnityEngine.Networking.UnityWebRequest
local prod = CS.MinoNo.Boot.MinoNoBoot.instance.prod
local function map(url)
  if type(url) ~= 'string' then return url end
  return prod:Map(url)
end
local proxy = setmetatable({
  Get = function(url, ...) return UWR.Get(map(url), ...) end,
  Post = function(url, ...) return UWR.Post(map(url), ...) end,
}, {__index = UWR, __call = function(_, url, ...) return UWR(map(url), ...) end})
rawset(CS.UnityEngine.Networking, 'UnityWebRequest', proxy)
", "minono_prod_http");
        }

        public string PackageVersion => Application.version;
        public string GetVersionConfig() => m_VersionConfig;
        public string GetHotUpdateConfigUrl() => ConfigUrl;
        public string GetResUpdateUrl() => m_Config.hotUpdate ? VersionUrl : "";
        public string GetServerResVersion() => PackageVersion + ".0";

        public string GetLocalResVersion()
        {
            string path = CurApkPath;
            return File.Exists(path) ? File.ReadAllText(path).Trim() + ".0" : GetInstallResVersion();
        }

        public string GetInstallResVersion()
        {
            return (string.IsNullOrEmpty(m_Config.resVersion) ? PackageVersion : m_Config.resVersion) + ".0";
        }

        public void ResUpdateSuccess(string version)
        {
            try { File.WriteAllText(CurApkPath, version); }
            catch (Exception e) { BootLog.Write("error", "ResUpdateSuccess: " + e.Message); }
        }

        static string CurApkPath => Engine.EngineHost.paths.persistentDataPath.TrimEnd('/') + "/minono_curapkversion.txt";

        public string GetSystemLanguage() => "en";
        public void CopyText(string text) { GUIUtility.systemCopyBuffer = text ?? ""; }
        public long GetSystemAvailableMemory() => SystemMemoryKB.Available();

        /// <summary>O login de producao e do SDK da loja, que este player nao tem: o callback nao e chamado.</summary>
        public void RequestLogin(Action<string> onSdkLoginJson)
        {
            BootLog.Write("prod", "MuInterfacePC.Login: producao sem SDK de login neste player");
        }

        /// <summary>
        /// -mhTlsProbe HOST:PORT: abre o TLS e registra protocolo, certificado e pin; sai com 0 se o
        /// aperto passou (pin -mhTcpTlsPin, se houver; senao a cadeia do sistema), 2 se falhou.
        /// </summary>
        public static IEnumerator TlsProbe(string hostPort)
        {
            int sep = hostPort.LastIndexOf(':');
            string host = sep > 0 ? hostPort.Substring(0, sep) : hostPort;
            int port = sep > 0 ? int.Parse(hostPort.Substring(sep + 1), CultureInfo.InvariantCulture) : 443;
            var route = new TcpRoute
            {
                host = host,
                port = port,
                tls = true,
                serverName = BootConfig.Get("TcpTlsName", host),
                pinSha256 = TcpTransport.NormalizePin(BootConfig.Get("TcpTlsPin", ""))
            };
            string found = "";
            Task probe = Task.Run(() =>
            {
                using (var tcp = new TcpClient())
                {
                    tcp.Connect(host, port);
                    X509Certificate cert = null;
                    var ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => { cert = c; return TcpTransport.Validate(route, c, e); });
                    using (ssl)
                    {
                        ssl.AuthenticateAsClient(route.serverName, null, System.Security.Authentication.SslProtocols.Tls13, false);
                        found = ssl.SslProtocol + " " + cert.Subject + " pin " + TcpTransport.Sha256Hex(cert.GetRawCertData());
                    }
                }
            });
            while (!probe.IsCompleted) yield return null;
            if (probe.IsFaulted)
            {
                BootLog.Write("tls", "sonda " + hostPort + ": falhou: " + probe.Exception.GetBaseException().Message);
                MinoNoBoot.Quit(2);
            }
            else
            {
                BootLog.Write("tls", "sonda " + hostPort + ": " + found);
                MinoNoBoot.Quit(0);
            }
        }
    }

    /// <summary>Login de teste na producao, so para o jogador automatico (-mhDriver).</summary>
    public sealed class ProdTestLogin
    {
        public static ProdTestLogin instance { get; private set; }

        /// <summary>Liga o login de teste; o chamador so o pede com -mhDriver.</summary>
        public static bool TryEnable()
        {
            instance = new ProdTestLogin();
            BootLog.Write("prod", "login de teste ligado: o jogador automatico roda na producao");
            return true;
        }
    }

    /// <summary>Memoria livre do sistema em KB.</summary>
    public static class SystemMemoryKB
    {
        public static long Available()
        {
            // Linux: MemAvailable do /proc/meminfo; sem ele, o que o runtime ve como disponivel.
            if (File.Exists("/proc/meminfo"))
                foreach (string line in File.ReadAllLines("/proc/meminfo"))
                    if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
                        return long.Parse(line.Substring(13).Trim().Split(' ')[0], CultureInfo.InvariantCulture);
            return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024;
        }
    }
}
