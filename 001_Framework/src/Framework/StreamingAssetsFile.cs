/*
 * Reads files under the streaming assets directory given by the engine host's paths, cached on
 * first use. Every call goes through AndroidAssetManager, so on Android the path is opened as an
 * APK asset and elsewhere as a plain file.
 */
using System.Text;

namespace Framework
{
    public static class StreamingAssetsFile
    {
        private static string m_Dir;

        public static string dir
        {
            get
            {
                if (m_Dir == null)
                {
                    // When the host gives no directory, paths stay relative as passed.
                    m_Dir = MinoNo.Engine.EngineHost.paths.streamingAssetsDir ?? "";
                }
                return m_Dir;
            }
        }

        internal static void ResetForTests()
        {
            m_Dir = null;
        }

        public static bool Exists(string path)
        {
            return AndroidAssetManager.Exists(dir + path);
        }

        public static int GetSize(string path)
        {
            return AndroidAssetManager.GetSize(dir + path);
        }

        public static byte[] Load(string path)
        {
            return AndroidAssetManager.ReadAllBytes(dir + path);
        }

        public static string LoadText(string path, Encoding encoding)
        {
            return AndroidAssetManager.ReadAllText(dir + path, encoding);
        }
    }
}
