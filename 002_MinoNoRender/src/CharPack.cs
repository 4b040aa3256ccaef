using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MinoNo.Render
{
    /// <summary>
    /// Pacote de personagens: uma pasta com charpack.txt ("c|classe" por classe coberta e
    /// "t|nome@LxA" por textura que o pacote traz). A escolha do jogador vale a partir da proxima
    /// abertura; enquanto vale, as texturas do pacote ficam fora do HD.
    /// </summary>
    public static class CharPack
    {
        public const string PrefsKey = "MinoNo.CharPack";

        static readonly HashSet<string> s_Keys = new HashSet<string>(StringComparer.Ordinal);
        static bool s_Applied;

        public static bool Configured { get; private set; }
        /// <summary>Escolha salva do jogador (ligado por padrao).</summary>
        public static bool Wanted { get; private set; }
        /// <summary>Classes cobertas, separadas por virgula, para o painel.</summary>
        public static string Classes { get; private set; } = "";
        /// <summary>
        /// The choice differs from what this run opened with, so it needs a restart.
        /// </summary>
        public static bool NeedsReopen => Configured && Wanted != s_Applied;

        public static void Configure(string dir)
        {
            if (Configured || string.IsNullOrEmpty(dir)) return;
            string txt;
            try { txt = File.ReadAllText(Path.Combine(dir, "charpack.txt")); }
            catch (Exception ex) { HdPack.Log("chars", "pacote de personagens sem charpack.txt em " + dir + " (" + ex.Message + ")"); return; }
            var classes = new List<string>();
            foreach (string raw in txt.Split('\n'))
            {
                string[] f = raw.Trim().Split('|');
                if (f.Length < 2 || f[1].Length == 0) continue;
                if (f[0] == "c") classes.Add(f[1]);
                else if (f[0] == "t") s_Keys.Add(f[1]);
            }
            Configured = true;
            Classes = string.Join(", ", classes);
            Wanted = PlayerPrefs.GetInt(PrefsKey, 1) != 0;
            s_Applied = Wanted;
            HdPack.Log("chars", "pacote de personagens " + dir + ": " + classes.Count + " classes, " + s_Keys.Count
                + " texturas, " + (s_Applied ? "ligado" : "desligado"));
        }

        public static void Set(bool on)
        {
            if (!Configured) return;
            Wanted = on;
            PlayerPrefs.SetInt(PrefsKey, on ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Keys have the HdPack form "name@WxH". Only the state this run opened with counts.
        /// </summary>
        public static bool OwnsTexture(string key)
        {
            return s_Applied && key != null && s_Keys.Contains(key);
        }
    }
}
