namespace MinoNo.Boot
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Avaliacao da atualizacao obrigatoria do app em codigo nativo.
    /// </summary>
    public sealed class AppUpdateCheck
    {
        /// <summary>
        /// Link de fallback do AppUpdateDialog: abre quando
        /// o Version.json nao traz newApk.
        /// </summary>
        public const string DefaultUrl = "https://portal.example/baixar";

        public bool required;
        public string playerVersion;
        public string requiredVersion;      // resVersion da entrada do VersionList
        public string url;
        public string entryKey;             // chave que casou (versao do jogo, do APK ou "default")

        /// <summary>
        /// Avaliacao nativa: VersionList + CanForceUpdate + ApkParseVersion.
        /// </summary>
        public static AppUpdateCheck Evaluate(string versionJson, string playerVersion, string curApk)
        {
            var check = new AppUpdateCheck { playerVersion = playerVersion };
            var doc = string.IsNullOrEmpty(versionJson)
                ? null
                : MiniJSON.Json.Deserialize(versionJson) as Dictionary<string, object>;
            if (doc == null)
            {
                return check;
            }
            List<object> entries = doc.TryGetValue("VersionList", out object l)
                ? l as List<object> : null;
            // Primeira entrada de VersionList cuja "version" casa com a versao
            // do jogo, depois com a do APK e, por fim, com "default".
            Dictionary<string, object> entry = null;
            if (entries != null)
            {
                // Keys are tried in this order; once an entry is found, the later keys are
                // skipped. Empty keys are skipped, so a missing version never matches an entry
                // whose version is empty.
                foreach (string key in new[] { playerVersion, curApk, "default" })
                {
                    if (string.IsNullOrEmpty(key) || entry != null)
                    {
                        continue;
                    }
                    foreach (object o in entries)
                    {
                        if (o is Dictionary<string, object> e
                            && e.TryGetValue("version", out object v)
                            && Convert.ToString(v) == key)
                        {
                            entry = e;
                            check.entryKey = key;
                            break;
                        }
                    }
                }
            }
            if (entry == null)
            {
                return check;
            }
            check.requiredVersion = entry.TryGetValue("resVersion", out object rv)
                ? Convert.ToString(rv) : "";
            // Only a value that converts to exactly 1 forces the update. Convert.ToInt32 throws on
            // non-numeric text.
            bool force = entry.TryGetValue("CanForceUpdate", out object cf)
                && Convert.ToInt32(cf) == 1;
            string newApk = doc.TryGetValue("newApk", out object na)
                ? Convert.ToString(na) : "";
            string resUrl = doc.TryGetValue("resUrl", out object ru)
                ? Convert.ToString(ru) : "";
            // An empty newApk falls back to DefaultUrl, and an absolute http or https link is kept
            // as is. Anything else is appended to resUrl without its trailing slash: "base/" with
            // "a.apk" gives "base/a.apk", and an empty resUrl gives "/a.apk".
            check.url = string.IsNullOrEmpty(newApk) ? DefaultUrl
                : newApk.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || newApk.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    ? newApk
                    : resUrl.TrimEnd('/') + "/" + newApk;
            // The update is forced only when both the game version and the APK version differ from
            // the required one in their second component; a match on either one prevents it.
            // Direction is ignored, so a lower required version also forces it.
            check.required = force
                && ApkParseVersion(playerVersion, check.requiredVersion) != 0
                && ApkParseVersion(curApk, check.requiredVersion) != 0;
            return check;
        }

        /// <summary>
        /// Compara o segundo componente de duas versoes ("1.1.0" -> 1):
        /// 1 se o de `a` e maior, -1 se menor, 0 se iguais. Versao vazia
        /// vale "1.1.0"; os demais componentes sao ignorados.
        /// </summary>
        public static int ApkParseVersion(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) { a = "1.1.0"; }
            if (string.IsNullOrEmpty(b)) { b = "1.1.0"; }
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            // A missing or non-numeric second component counts as 0, so "2" compares as 0. For
            // example, "1.3.5" against "1.2.9" gives 1.
            int va = pa.Length > 1 && int.TryParse(pa[1], out int x) ? x : 0;
            int vb = pb.Length > 1 && int.TryParse(pb[1], out int y) ? y : 0;
            if (va != vb)
            {
                // va and vb differ here, so >= acts as >.
                return va >= vb ? 1 : -1;
            }
            return 0;
        }
    }
}
