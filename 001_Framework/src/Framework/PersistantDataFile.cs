/*
 * Reads and writes files under the persistent data root. The root comes from the engine host's
 * platform paths when they give one, and from Application.persistentDataPath otherwise. Both dir
 * and PersisDir are computed once and cached. Every method prefixes dir to the relative path and
 * delegates to File or FileEx.
 */
using System.Text;
using UnityEngine;

namespace Framework
{
    public static class PersistantDataFile
    {
        private static string m_Dir;

        private static string m_PersisDir;

        public static string dir
        {
            get
            {
                if (m_Dir == null)
                {
                    // The trailing slash lets relative paths be appended directly.
                    m_Dir = PersistentRoot + "/";
                }
                return m_Dir;
            }
        }

        public static string PersisDir
        {
            get
            {
                if (m_PersisDir == null)
                {
                    m_PersisDir = $"file://{PersistentRoot}";
                }
                return m_PersisDir;
            }
        }

        internal static void ResetForTests()
        {
            // Clearing the caches makes the next access recompute both values from the current
            // paths.
            m_Dir = null;
            m_PersisDir = null;
        }

        private static string PersistentRoot
        {
            get
            {
                MinoNo.Engine.IPlatformPaths p = MinoNo.Engine.EngineHost.paths;
                if (p != null && !string.IsNullOrEmpty(p.persistentDataPath)) return p.persistentDataPath;
                return Application.persistentDataPath;
            }
        }

        /// <summary>
        /// 是否存在
        /// </summary>
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(dir + path);
        }

        public static int GetSize(string path)
        {
            return FileEx.GetSize(dir + path);
        }

        public static byte[] Load(string path)
        {
            return FileEx.ReadAllBytes(dir + path);
        }

        public static string LoadText(string path, Encoding encoding)
        {
            return FileEx.ReadAllText(dir + path, encoding);
        }

        public static void Save(string path, byte[] bytes)
        {
            FileEx.WriteAllBytes(dir + path, bytes);
        }

        public static void SaveText(string path, string text)
        {
            FileEx.WriteAllText(dir + path, text);
        }
    }
}
