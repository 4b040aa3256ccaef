/*
 * Builds a shader report for the game's bundled shaders and then ends the process. ShaderSwap is
 * set up first and the player's shaders are captured, so that ShaderSwap.Find can answer for each
 * name. Each name, in ordinal order, is classed against Shader.Find and counted. The classes go
 * into a JSON string built by hand and into one log line per shader. The file is written, a
 * summary is logged, and MinoNoBoot.Quit runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MinoNo.Boot;
using UnityEngine;

namespace MinoNo.Render
{
    /// <summary>
    /// Sonda -mhProbeShaders 1: para cada shader dos bundles do jogo diz se o player o tem, se a
    /// GPU o suporta e para onde o ShaderSwap o troca; grava shaders.json (em -mhShot ou em
    /// persistentDataPath), escreve o resumo no log e encerra. O boot nao segue depois dela.
    /// </summary>
    public static class ShaderProbe
    {
        public const string FileName = "shaders.json";

        public static void Run(BootConfig cfg)
        {
            ShaderSwap.Init(null);
            UnportedPolicy pol;
            // An empty or unparsable policy string leaves ShaderSwap.Unported as it was. The parse
            // ignores case.
            if (!string.IsNullOrEmpty(cfg.unported) && Enum.TryParse(cfg.unported, true, out pol)) ShaderSwap.Unported = pol;
            int captured = ShaderSwap.CapturePlayerShaders();

            var names = new List<string>(OriginalShaderNames.FromBundles);
            // Ordinal sorting gives the same order on every run, whatever order the HashSet holds.
            names.Sort(StringComparer.Ordinal);
            int ported = 0, kept = 0, missing = 0;
            var sb = new StringBuilder("{\"gpu\":").Append(J(SystemInfo.graphicsDeviceName))
                .Append(",\"shaderLevel\":").Append(SystemInfo.graphicsShaderLevel)
                .Append(",\"unported\":").Append(J(ShaderSwap.Unported.ToString()))
                .Append(",\"shaders\":[");
            for (int i = 0; i < names.Count; i++)
            {
                string n = names[i];
                Shader orig = Shader.Find(n);
                Shader to = ShaderSwap.Find(n);
                // port: ha substituto; player: o proprio shader do player roda; nenhum: cai na politica
                string how = to == null ? "nenhum" : to == orig ? "player" : "port";
                // Exactly one counter rises per shader, so port, player and none add up to total.
                if (to == null) missing++; else if (to == orig) kept++; else ported++;
                if (i > 0) sb.Append(',');
                sb.Append("{\"name\":").Append(J(n))
                  .Append(",\"player\":").Append(orig != null ? 1 : 0)
                  .Append(",\"supported\":").Append(orig != null && orig.isSupported ? 1 : 0)
                  .Append(",\"swap\":").Append(J(how))
                  .Append(",\"to\":").Append(to != null ? J(to.name) : "null").Append('}');
                BootLog.Write("shader", n + ": " + how + (to != null && how == "port" ? " -> " + to.name : ""));
            }
            sb.Append("],\"total\":").Append(names.Count).Append(",\"port\":").Append(ported)
              .Append(",\"player\":").Append(kept).Append(",\"none\":").Append(missing)
              .Append(",\"captured\":").Append(captured).Append('}');

            string dir = string.IsNullOrEmpty(cfg.shotDir) ? Application.persistentDataPath : cfg.shotDir;
            string path = Path.Combine(dir, FileName);
            // If creating the folder or writing the file fails, only a warning is logged and path
            // is cleared, so the summary leaves the file out. The quit still happens.
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception ex) { BootLog.Write("warn", "sonda de shaders: " + path + ": " + ex.Message); path = null; }
            BootLog.Write("shader", "sonda: " + names.Count + " shaders dos bundles, " + ported + " com port, " + kept
                + " do player, " + missing + " sem nenhum (politica " + ShaderSwap.Unported + ")"
                + (path != null ? "; " + path : ""));
            // The exit code is 0 even when the file could not be written.
            MinoNoBoot.Quit(0);
        }

        static string J(string s)
        {
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled. For example, a"b becomes "a\"b", and null gives the bare literal null.
            return s == null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
