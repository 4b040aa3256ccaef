namespace MinoNo.Boot
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using Framework;
    using UnityEngine;

    /// <summary>
    /// Parametros do boot, por argumentos (-mhChave valor), variaveis
    /// de ambiente (MINONO_CHAVE) ou minono/boot.txt embutido;
    /// argumento vence ambiente, que vence o arquivo.
    /// </summary>
    public sealed class BootConfig
    {
        public string bundlesDir;
        public string labDir;          // diretorio do contrato da conta (Api/Logic)
        public bool driver;            // avanca handlers "lab" (DoActionForTest)
        public float seconds;          // encerra apos N s do teste (0 = fica)
        public string logFile;         // -mhLog arquivo ("persistent" = persistentDataPath)
        public bool quitAfterLogin; // fecha o processo no login confirmado
        public bool permissive;     // fail-soft do QiLin (negativa sem -2)

        // Sondas para automatizar a verificacao visual:
        public string shotDir;      // -mhShot DIR
        public string stopAt;       // -mhStopAt handler
        public bool traceAssets;    // -mhTraceAssets 1
        public string unported;     // -mhUnported
        public string hotDir;       // overlay opcional para arquivos Lua externos
        public bool hotUpdate;      // -mhHotUpdate 1
        public string traceInstantiate; // -mhTraceInstantiate
        public string persistentDir; // -mhPersistent <dir>
        public string mode;           // -mhMode dev|prod
        public string resVersion;     // -mhResVersion
        public string prodHost;       // -mhProdHost
        public string prodConfigPath; // -mhProdConfigPath
        public bool dryRun;           // -mhDryRun 1
        public const string EmbeddedDir = "minono/";   // App.apk/assets com boot.txt/lab.json/account.pw
        private static Dictionary<string, string> s_Embedded;
        public float shotDelay;     // -mhShotDelay S

        public bool Prod { get { return string.Equals(mode, "prod", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Lê um valor da configuração: linha de comando `-mh<key> valor`, depois
        /// variável de ambiente `MINONO_<KEY>` e, por último, `minono/boot.txt`
        /// empacotado no APK. Assim o jogo sobe direto pelo ícone sem linha de
        /// comando.
        /// </summary>
        /// <param name="key">Chave sem o prefixo `-mh` (ex.: `Bundles`).</param>
        /// <param name="fallback">Valor usado quando nada é informado.</param>
        public static string Get(string key, string fallback = null)
        {
            // A flag matches without regard to case. A flag with nothing after it, or followed by
            // another -mh flag, reads as "1", so "-mhDriver -mhLog x" gives Driver "1".
            string[] args = Environment.GetCommandLineArgs();
            string flag = "-mh" + key;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                {
                    return i + 1 < args.Length && !args[i + 1].StartsWith("-mh", StringComparison.OrdinalIgnoreCase)
                        ? args[i + 1]
                        : "1";
                }
            }
            // An empty environment value counts as unset and falls through to boot.txt.
            string env = Environment.GetEnvironmentVariable("MINONO_" + key.ToUpperInvariant());
            if (!string.IsNullOrEmpty(env))
            {
                return env;
            }
            // An empty value in boot.txt also falls through to the fallback.
            return Embedded.TryGetValue(key, out string e) && !string.IsNullOrEmpty(e) ? e : fallback;
        }

        /// <summary>
        /// Valores de `minono/boot.txt`, lidos uma vez do pacote do APK (em
        /// build é onde precisa funcionar: instalado pelo ícone não há argumento
        /// nem variável de ambiente).
        /// </summary>
        private static Dictionary<string, string> Embedded
        {
            get
            {
                if (s_Embedded != null)
                {
                    return s_Embedded;
                }
                // The result is cached even when empty, so boot.txt is read at most once per
                // process. Keys ignore case, as flags do.
                s_Embedded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // no editor não há pacote embutido
                if (Application.isEditor)
                {
                    // In the editor, boot.txt is never read.
                    return s_Embedded;
                }
                string raw = ReadEmbedded("boot.txt");
                if (string.IsNullOrEmpty(raw))
                {
                    return s_Embedded;
                }
                // Trim removes the '\r' of CRLF lines. Lines without '=' or starting with it are
                // ignored, the value may itself contain '=', and a repeated key keeps the last
                // value.
                foreach (string line in raw.Split('\n'))
                {
                    string t = line.Trim();
                    if (t.Length == 0 || t.StartsWith("#"))
                    {
                        continue;
                    }
                    int eq = t.IndexOf('=');
                    if (eq > 0)
                    {
                        s_Embedded[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
                    }
                }
                return s_Embedded;
            }
        }

        /// <summary>
        /// Lê um arquivo de `assets/minono/` do pacote: `streamingAssetsPath`
        /// no editor/standalone, `AssetManager` no Android. Retorna `null`
        /// quando o arquivo não está embutido.
        /// </summary>
        public static string ReadEmbedded(string name)
        {
            if (Application.platform != RuntimePlatform.Android)
            {
                string path = Application.streamingAssetsPath + "/" + EmbeddedDir + name;
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            byte[] data = AndroidAssetManager.ReadAllBytes(EmbeddedDir + name);
            return data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        }

        /// <summary>Caminho relativo ao diretório do projeto (Unity) ou ao cwd.</summary>
        private static string ResolvePath(string p)
        {
            // Android paths are returned unchanged. Relative paths resolve against the parent of
            // dataPath, which in the editor is the project folder.
            if (string.IsNullOrEmpty(p) || Path.IsPathRooted(p) || Application.platform == RuntimePlatform.Android)
            {
                return p;
            }
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Application.dataPath), p));
        }

        /// <summary>
        /// `-mhLab embedded`: escreve o lab (lab.json + account.pw) embutido
        /// no assets/minono/ no diretorio de dados do app e devolve o caminho.
        /// </summary>
        private static string ExtractEmbeddedLab()
        {
            string dir = Application.persistentDataPath + "/minono-lab";
            // The directory is created even when lab.json is missing, and null is returned then.
            // account.pw is optional, and existing files are overwritten.
            Directory.CreateDirectory(dir);
            string json = ReadEmbedded("lab.json");
            if (json == null)
            {
                return null;
            }
            File.WriteAllText(dir + "/lab.json", json);
            string pw = ReadEmbedded("account.pw");
            if (pw != null)
            {
                File.WriteAllText(dir + "/account.pw", pw);
            }
            return dir;
        }

        /// <summary>Carrega a configuração atual.</summary>
        public static BootConfig Load()
        {
            var c = new BootConfig();
            if (Application.platform == RuntimePlatform.Android)
            {
                // lido do base.apk, sem diretorio
                c.bundlesDir = "";
            }
            else
            {
                // -mhBundles, padrao streamingAssets
                string bundles = Get("Bundles", Application.streamingAssetsPath);
                // The path is made absolute with forward slashes and a trailing slash, so file
                // names can be appended directly.
                bundles = Path.GetFullPath(bundles).Replace('\\', '/');
                if (!bundles.EndsWith("/"))
                {
                    bundles += "/";
                }
                c.bundlesDir = bundles;
            }
            c.mode = Get("Mode", "");
            // In prod, Lab is ignored, so hasLab is false and driver, permissive and seconds keep
            // their off defaults.
            c.labDir = c.Prod ? null : Get("Lab", null);
            // "embedded" is checked before ResolvePath, so it is never turned into a path.
            if (string.Equals(c.labDir, "embedded", StringComparison.OrdinalIgnoreCase))
            {
                c.labDir = ExtractEmbeddedLab();
            }
            else
            {
                c.labDir = ResolvePath(c.labDir);
            }
            c.resVersion = Get("ResVersion", "");
            c.prodHost = Get("ProdHost", "game.portal.example");
            c.prodConfigPath = Get("ProdConfigPath", "/gameConfigs/win64/wuxianjindan_1201/Version.json");
            // Boolean options are true only for exact "1"; "true" reads as false. A bare flag
            // yields "1".
            c.dryRun = Get("DryRun", "0") == "1";
            bool hasLab = !string.IsNullOrEmpty(c.labDir);
            // With a lab directory, driver and permissive default to on, and seconds defaults to
            // 300.
            c.driver = Get("Driver", hasLab ? "1" : "0") == "1";
            // Parsing uses the invariant culture, so decimals take '.'. Non-numeric text throws
            // and aborts Load.
            c.seconds = float.Parse(Get("Seconds", hasLab ? "300" : "0"), CultureInfo.InvariantCulture);
            c.logFile = Get("Log", null);
            if (string.Equals(c.logFile, "persistent", StringComparison.OrdinalIgnoreCase))
            {
                c.logFile = Application.persistentDataPath + "/minono_boot.log";
            }
            c.quitAfterLogin = Get("QuitAfterLogin", "0") == "1";
            c.permissive = Get("Permissive", hasLab ? "1" : "0") == "1";
            c.shotDir = Get("Shot", null);
            c.stopAt = Get("StopAt", null);
            c.traceAssets = Get("TraceAssets", "0") == "1";
            c.unported = Get("Unported", null);
            string hot = Get("Hot", null);
            if (!string.IsNullOrEmpty(hot))
            {
                hot = Path.GetFullPath(hot).Replace('\\', '/');
                if (!hot.EndsWith("/"))
                {
                    hot += "/";
                }
                c.hotDir = hot;
            }
            c.hotUpdate = Get("HotUpdate", "0") == "1";
            c.traceInstantiate = Get("TraceInstantiate", null);
            string persistent = Get("Persistent", null);
            if (!string.IsNullOrEmpty(persistent))
            {
                // Unlike bundlesDir and hotDir, this path has no trailing slash.
                c.persistentDir = ResolvePath(persistent).Replace('\\', '/').TrimEnd('/');
            }
            c.shotDelay = float.Parse(Get("ShotDelay", "4"), CultureInfo.InvariantCulture);
            return c;
        }

        public override string ToString()
        {
            return "bundles=" + bundlesDir + " lab=" + (labDir ?? "-")
                + " driver=" + driver + " seconds=" + seconds
                + " quitAfterLogin=" + quitAfterLogin + " permissive=" + permissive
                + (string.IsNullOrEmpty(stopAt) ? "" : " stopAt=" + stopAt + " shotDelay=" + shotDelay)
                + (string.IsNullOrEmpty(shotDir) ? "" : " shot=" + shotDir)
                + (string.IsNullOrEmpty(hotDir) ? "" : " hot=" + hotDir)
                + (hotUpdate ? " hotUpdate=1" : "")
                + (string.IsNullOrEmpty(persistentDir) ? "" : " persistent=" + persistentDir)
                + (Prod ? " mode=prod host=" + prodHost + " config=" + prodConfigPath + (dryRun ? " dryRun=1" : "") : "")
                + (string.IsNullOrEmpty(resVersion) ? "" : " resVersion=" + resVersion);
        }
    }
}
