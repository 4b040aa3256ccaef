/*
 * Keeps the Portuguese strings of the graphics interface in one fixed table and shapes them for
 * display. T is the single lookup. F fills a looked-up pattern through string.Format with the
 * invariant culture. LevelName maps HD level codes to labels, and Size turns byte counts into KB,
 * MB or GB text with a decimal comma. The static initializer fills the table once, and nothing
 * changes it afterwards.
 */
using System.Collections.Generic;
using System.Globalization;

namespace MinoNo.Render
{
    /// <summary>
    /// Textos da interface grafica (botao, painel, avisos), em portugues. Uma chave sem texto
    /// aparece como a propria chave, para a falta ficar visivel na tela.
    /// </summary>
    public static class GfxText
    {
        /// <summary>
        /// Lookup uses the default case-sensitive comparer, so "BTN" is not found. Entries holding
        /// {n} placeholders get them filled only through F; through T the braces come back as
        /// written.
        /// </summary>
        static readonly Dictionary<string, string> s_Texts = new Dictionary<string, string>
        {
            { "btn", "Gráficos" },
            { "title", "Gráficos" },
            { "close", "Fechar" },
            { "quality", "Qualidade" },
            { "classic", "Clássico" },
            { "high", "Alto" },
            { "ultra", "Ultra" },
            { "on", "Ligado" },
            { "off", "Desligado" },
            { "chars", "Pacote de personagens ({0})" },
            { "chars_reopen", "Reabra o jogo para aplicar o pacote de personagens." },
            { "hd", "Texturas HD" },
            { "st_prep", "{0}: preparando o download…" },
            { "st_dl", "{0}: baixando {1}% ({2} de {3})" },
            { "st_part", "parte {0} de {1}" },
            { "st_check", "{0}: conferindo e extraindo {1}%" },
            { "st_nospace", "Sem espaço: são necessários {0} e há {1} livres." },
            { "st_error", "O download falhou: {0}" },
            { "st_paused", "Download pausado." },
            { "st_pick", "{0}: {1} para baixar." },
            { "st_index", "Buscando a lista de pacotes…" },
            { "st_noindex", "A lista de pacotes não está disponível." },
            { "st_none", "Nenhum pacote instalado." },
            { "st_restart", "Pacote baixado: vale na próxima abertura do jogo." },
            { "st_failed", "Texturas HD desativadas ({0})." },
            { "st_ready", "{0} instalado e ligado." },
            { "st_inst", "Instalado: {0} ({1})." },
            { "st_inst_off", "Instalado: {0} ({1}), desligado." },
            { "st_upd", "Atualização disponível: {0}." },
            { "cancel", "Cancelar" },
            { "retry", "Tentar de novo" },
            { "resume", "Continuar" },
            { "download", "Baixar" },
            { "update", "Atualizar" },
            { "delete", "Apagar pacote" },
            { "hint_reopen", "Reabra o jogo para ver o HD em tudo." },
            { "hint_lv", "Leve, HD e Máximo trocam cada vez mais texturas e ocupam mais espaço." },
            { "hint_tier", "Ligar o HD passa a qualidade para Alto." },
            { "toast_on", "HD ligado" },
            { "toast_off", "HD desligado" },
        };

        public static string T(string key)
        {
            string s;
            // The null test must come before TryGetValue, which throws ArgumentNullException on a
            // null key. So T(null) yields null, and T("xyz") yields "xyz".
            return key != null && s_Texts.TryGetValue(key, out s) ? s : key;
        }

        /// <summary>
        /// Numbers in the arguments are formatted with the invariant culture; sizes arrive already
        /// formatted by Size.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            // The arguments must cover every placeholder of the pattern. st_dl uses {0} to {3}, so
            // passing only three arguments makes string.Format throw FormatException.
            return string.Format(CultureInfo.InvariantCulture, T(key), args);
        }

        // nome de exibicao dos niveis do HdDownload.Levels
        public static string LevelName(string level)
        {
            // Matching is exact and case-sensitive: "Max" does not match "max" and is returned as
            // "Max".
            switch (level)
            {
                case null: case "": return "";
                case "leve": return "Leve";
                case "hd": return "HD";
                case "max": return "Máximo";
                default: return level;
            }
        }

        /// <summary>
        /// Binary units with a decimal comma: 1536 gives "2 KB", 5 MB gives "5,0 MB", 1.25 GB
        /// gives "1,25 GB".
        /// </summary>
        public static string Size(long bytes)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string s;
            // Under 1 MiB the value rounds up to whole KB: 1 byte gives 1 KB, 0 gives 0 KB and
            // 1048575 gives 1024 KB. Under 100 MiB one decimal is kept, so 99.96 MiB already shows
            // 100,0 MB. From 100 MiB up to 1 GiB whole MB are shown, such as 150 MB for 157286400
            // bytes.
            if (bytes < 1048576L) s = ((bytes + 1023L) / 1024L).ToString(inv) + " KB";
            else if (bytes < 1073741824L) s = (bytes / 1048576.0).ToString(bytes < 104857600L ? "0.0" : "0", inv) + " MB";
            else s = (bytes / 1073741824.0).ToString("0.00", inv) + " GB";
            // The invariant culture writes '.' as the decimal point, and none of these formats
            // adds group separators. So any '.' here is the decimal point and becomes the comma.
            return s.Replace('.', ',');
        }
    }
}
