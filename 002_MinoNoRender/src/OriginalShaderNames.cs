using System;
using System.Collections.Generic;
using UnityEngine;

namespace MinoNo.Render
{
    /// <summary>
    /// Nomes dos shaders que os bundles do jogo trazem, lidos uma vez de
    /// Resources/MinoNo/OriginalShaderNames (um nome por linha; '#' comenta).
    /// </summary>
    public static class OriginalShaderNames
    {
        public const string ResourcePath = "MinoNo/OriginalShaderNames";

        public static readonly HashSet<string> FromBundles = Load();

        static HashSet<string> Load()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            TextAsset ta = Resources.Load<TextAsset>(ResourcePath);
            if (ta == null) return set;
            foreach (string raw in ta.text.Split('\n'))
            {
                string n = raw.Trim();
                if (n.Length > 0 && n[0] != '#') set.Add(n);
            }
            return set;
        }
    }
}
