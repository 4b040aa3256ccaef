using System;
using System.IO;
using System.Text;
using MinoNo.Engine;
using UnityEngine;

namespace Framework
{
    /// <summary>LuaEnv corrente do jogo (callbacks nativos como o MUCallback chegam ao Lua por aqui).</summary>
    public static class LuaManager
    {
        public static ILuaEnv lua;
    }

    /// <summary>
    /// Modulo Lua do Main: cria o LuaEnv pela fabrica do host, le os fontes do lua.u3d
    /// (pelas regras de caminho do BundlesFile) e faz o require.
    /// </summary>
    public class LuaAsset : AbstractLua
    {
        public const string BUNDLE = "lua.u3d";
        static readonly string[] s_Buildins = { "pb", "pb_unsafe", "cjson", "cjson_safe", "rapidjson" };

        /// <summary>No editor o Lua vem do lua.u3d so com esta opcao.</summary>
        public static bool editorUsesBundle;
        public static Func<ILuaEnv> luaEnvFactory;

        ILuaEnv m_Env;
        AssetBundle m_Bundle;

        public override ILuaEnv GetLuaEnv()
        {
            return m_Env;
        }

        /// <summary>
        /// Descarta o LuaEnv anterior (Restart do Main) e cria um novo com o loader do lua.u3d.
        /// </summary>
        public override void Init()
        {
            Dispose();
            m_Env = luaEnvFactory();
            LuaManager.lua = m_Env;
            m_Env.AddLoader(Loader);
            foreach (string name in s_Buildins)
                m_Env.AddBuildin(name);
        }

        public override void Dispose()
        {
            if (m_Env == null) return;
            if (LuaManager.lua == m_Env) LuaManager.lua = null;
            m_Env.Dispose();
            m_Env = null;
        }

        byte[] Loader(ref string filepath)
        {
            string path = filepath.Replace('.', '/');
            byte[] bytes = LoadFile(path);
            if (bytes != null) filepath = path + ".lua";
            return bytes;
        }

        /// <summary>Le o lua.u3d: hot-update local, persistente ou StreamingAssets, como os outros bundles.</summary>
        public override void LoadBundle()
        {
            if (Application.isEditor && !editorUsesBundle) return;
            UnloadBundle();
            byte[] data = BundlesFile.Load(BUNDLE);
            if (data == null) throw new FileNotFoundException("bundle do Lua ausente: " + BundlesFile.BUNDLES_DIR + BUNDLE);
            m_Bundle = AssetBundle.LoadFromMemory(data);
            if (m_Bundle == null) throw new InvalidDataException("bundle do Lua invalido: " + BundlesFile.BUNDLES_DIR + BUNDLE);
        }

        public override void UnloadBundle()
        {
            if (m_Bundle == null) return;
            m_Bundle.Unload(true);
            m_Bundle = null;
        }

        public override byte[] LoadFile(string path)
        {
            if (m_Bundle == null) return null;
            TextAsset asset = m_Bundle.LoadAsset<TextAsset>(path);
            return asset != null ? asset.bytes : null;
        }

        public override byte[] LoadFile(string path, string extension)
        {
            return LoadFile(path + extension);
        }

        public override string LoadFileText(string path)
        {
            byte[] bytes = LoadFile(path);
            return bytes != null ? Encoding.UTF8.GetString(bytes) : "";
        }

        public override string LoadFileText(string path, string extension)
        {
            return LoadFileText(path + extension);
        }

        public override bool Exists(string path)
        {
            return m_Bundle != null && m_Bundle.Contains(path);
        }

        public override bool Exists(string path, string extension)
        {
            return Exists(path + extension);
        }

        public override void Require(string filepath, bool reload = false)
        {
            if (reload) m_Env.DoString("package.loaded['" + filepath + "'] = nil", "LuaAsset");
            m_Env.DoString("require '" + filepath + "'", "LuaAsset");
        }

        public override void Update()
        {
            Tick();
        }

        public override void Tick()
        {
            if (m_Env != null) m_Env.Tick();
        }
    }
}
