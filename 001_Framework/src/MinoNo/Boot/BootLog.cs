namespace MinoNo.Boot
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using UnityEngine;

    /// <summary>
    /// Log do boot: arquivo + erros unicos do Unity e do Lua, tipos CS.*
    /// pedidos e inexistentes, membros ausentes — deduplicados por assinatura.
    /// </summary>
    public static class BootLog
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static StreamWriter s_File;
        private static bool s_Hooked;
        private static readonly Dictionary<string, int> s_Errors = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> s_Missing = new Dictionary<string, int>();
        private static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();
        private static readonly Dictionary<string, bool> s_HasMember = new Dictionary<string, bool>();
        private static Dictionary<string, HashSet<string>> s_Original;

        /// <summary>
        /// Abre o log em disco (se `path` vier) e passa a ouvir os erros do Unity.
        /// </summary>
        public static void Init(string path)
        {
            // Only the first Init with a path opens a file; later paths are ignored. The file is
            // appended in UTF-8 without BOM, and AutoFlush writes each line to disk at once.
            if (!string.IsNullOrEmpty(path) && s_File == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                s_File = new StreamWriter(path, append: true, new UTF8Encoding(false)) { AutoFlush = true };
            }
            // The handler is added once, so repeated Init calls never count an error twice.
            if (!s_Hooked)
            {
                s_Hooked = true;
                Application.logMessageReceived += OnUnityLog;
            }
        }

        /// <summary>
        /// Grava só no arquivo (sem Debug.Log) a primeira ocorrencia de cada
        /// erro, assert ou excecao do Unity.
        /// </summary>
        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            // Only errors, asserts and exceptions are kept; logs and warnings return here.
            if (type != LogType.Exception && type != LogType.Error && type != LogType.Assert)
            {
                return;
            }
            // The key is the first line of the message, capped at 300 characters. Messages that
            // differ only after that share one count, and the stack trace is never part of the
            // key.
            string key = condition ?? "";
            int nl = key.IndexOf('\n');
            if (nl >= 0)
            {
                key = key.Substring(0, nl);
            }
            // chave limitada a 300 caracteres
            if (key.Length > 300)
            {
                key = key.Substring(0, 300);
            }
            bool first;
            // The same lock guards uniqueErrors and Summary, which read this map.
            lock (s_Errors)
            {
                s_Errors.TryGetValue(key, out int n);
                s_Errors[key] = n + 1;
                first = n == 0;
            }
            // Only the first occurrence reaches the file; later ones only raise the count shown by
            // Summary.
            if (first)
            {
                FileLine("unity-" + type.ToString().ToLowerInvariant(), condition
                    + (string.IsNullOrEmpty(stackTrace) ? "" : "\n" + stackTrace));
            }
        }

        /// <summary>Grava uma linha no arquivo (com marca de tempo do boot).</summary>
        private static void FileLine(string level, string msg)
        {
            if (s_File == null)
            {
                return;
            }
            // Locking the writer keeps lines from different threads whole.
            lock (s_File)
            {
                // The line shows seconds since BootLog was first used, 8 wide with 2 decimals,
                // e.g. "   12.34 [boot] text".
                s_File.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,8:F2} [{1}] {2}",
                    s_Clock.Elapsed.TotalSeconds, level, msg));
            }
        }

        /// <summary>
        /// Grava no arquivo e no console do Unity.
        /// </summary>
        public static void Write(string level, string msg)
        {
            FileLine(level, msg);
            // Debug.Log logs at LogType.Log, which OnUnityLog ignores, so Write never feeds back
            // into the error map.
            UnityEngine.Debug.Log("[minono " + level + "] " + msg);
        }

        /// <summary>
        /// Tipo CS.* inexistente pedido pelo Lua: sinal real de membro
        /// errado, registrado uma vez por tipo.
        /// </summary>
        public static void Missing(string fqn)
        {
            if (string.IsNullOrEmpty(fqn))
            {
                return;
            }
            s_Missing.TryGetValue(fqn, out int n);
            s_Missing[fqn] = n + 1;
            // Only the first request per name is logged; later ones are counted for Summary.
            if (n == 0)
            {
                Write("cs-missing", fqn);
            }
        }

        /// <summary>
        /// Registra um tipo do upstream para consulta de membros
        /// (`FullName` com `.` onde o runtime usa `+` de aninhado).
        /// </summary>
        public static void RegisterType(Type t)
        {
            if (t != null && t.FullName != null)
            {
                // Nested types are stored with '.', so a lookup of "A.B" finds the runtime type
                // "A+B".
                s_Types[t.FullName.Replace('+', '.')] = t;
            }
        }

        /// <summary>
        /// Se o tipo registrado (upstream) tem o membro, procurando tambem
        /// nas bases; tipo nao registrado conta como tendo o membro.
        /// </summary>
        public static bool HasMember(string typeName, string member)
        {
            string key = typeName + "|" + member;
            // Answers are cached, false ones included. A type registered after a query keeps the
            // earlier answer, which was true because the type was unregistered.
            if (s_HasMember.TryGetValue(key, out bool cached))
            {
                return cached;
            }
            bool has = true;
            if (s_Types.TryGetValue(typeName, out Type t))
            {
                has = t.GetMember(member, BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Length > 0;
                // GetMember never returns private members declared in a base class, so each base
                // is searched directly.
                for (Type b = t.BaseType; !has && b != null; b = b.BaseType)
                {
                    has = b.GetMember(member, BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Length > 0;
                }
            }
            s_HasMember[key] = has;
            return has;
        }

        /// <summary>
        /// Se o tipo C# upstream tem o membro (tipo fora da lista conta como tendo).
        /// </summary>
        public static bool OriginalHas(string typeName, string member)
        {
            if (s_Original == null)
            {
                s_Original = new Dictionary<string, HashSet<string>>();
                // Each line of the resource is "type<TAB>member,member". Lines without a tab are
                // skipped. If the resource is missing, the map stays empty and every query returns
                // true. The map is loaded once.
                var ta = Resources.Load<TextAsset>("minono_original_members");
                if (ta != null)
                {
                    foreach (string line in ta.text.Split('\n'))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0)
                        {
                            s_Original[line.Substring(0, tab)]
                                = new HashSet<string>(line.Substring(tab + 1).Trim().Split(','));
                        }
                    }
                }
            }
            return !s_Original.TryGetValue(typeName, out HashSet<string> set) || set.Contains(member);
        }

        /// <summary>Quantidade de assinaturas distintas vistas.</summary>
        public static int uniqueErrors
        {
            get { lock (s_Errors) { return s_Errors.Count; } }
        }

        /// <summary>Relatorio dos erros unicos e dos tipos CS.* inexistentes.</summary>
        public static string Summary()
        {
            var sb = new StringBuilder();
            lock (s_Errors)
            {
                sb.Append("erros unicos (Unity/Lua): ").Append(s_Errors.Count).Append('\n');
                foreach (var kv in s_Errors)
                {
                    sb.Append("  [").Append(kv.Value).Append("] ").Append(kv.Key).Append('\n');
                }
            }
            sb.Append("tipos CS.* inexistentes pedidos pelo Lua: ").Append(s_Missing.Count).Append('\n');
            foreach (var kv in s_Missing)
            {
                sb.Append("  [").Append(kv.Value).Append("] ").Append(kv.Key).Append('\n');
            }
            return sb.ToString();
        }
    }
}
