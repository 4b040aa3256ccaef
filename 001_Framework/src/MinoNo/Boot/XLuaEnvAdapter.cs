/*
 * Wraps one XLua LuaEnv behind the ILuaEnv port. The constructor creates the environment, records
 * this adapter as the static current instance and fires onCreated. Dispose fires onDisposing
 * before releasing the environment and logs a warning instead of rethrowing if either step fails.
 * Once disposed, Tick and further Dispose calls do nothing.
 */
using System;
using XLua;
using LuaDLL = XLua.LuaDLL.Lua;
using CustomLoader = MinoNo.Engine.CustomLoader;
using MinoNo.Engine;

namespace MinoNo.Boot
{
    // Adaptador de ILuaEnv sobre o XLua.LuaEnv do jogo.
    public sealed class XLuaEnvAdapter : ILuaEnv, IDisposable
    {
        // Ganchos de criacao e descarte do LuaEnv.
        public static Action<LuaEnv> onCreated;
        public static Action<LuaEnv> onDisposing;
        public static XLuaEnvAdapter current { get; private set; }

        LuaEnv m_Env;
        public LuaEnv env { get { return m_Env; } }

        public XLuaEnvAdapter()
        {
            m_Env = new LuaEnv();
            // A newer adapter replaces current, so only the most recently created adapter is
            // reachable through it.
            current = this;
            if (onCreated != null) onCreated(m_Env);
        }

        public void AddLoader(CustomLoader loader)
        {
            m_Env.AddLoader(loader.Invoke);
        }

        public void AddBuildin(string name)
        {
            switch (name)
            {
                case "pb": m_Env.AddBuildin(name, LuaDLL.LoadProtobuf); break;
                case "pb_unsafe": m_Env.AddBuildin(name, LuaDLL.LoadProtobufUnsafe); break;
                case "cjson": m_Env.AddBuildin(name, LuaDLL.LoadCJson); break;
                case "cjson_safe": m_Env.AddBuildin(name, LuaDLL.LoadCJsonSafe); break;
                case "rapidjson": m_Env.AddBuildin(name, LuaDLL.LoadRapidJson); break;
                // Only these five names map to native loaders; any other name throws instead of
                // being silently ignored.
                default: throw new ArgumentException("modulo nativo desconhecido: " + name);
            }
        }

        public object[] DoString(string chunk, string chunkName)
        {
            return m_Env.DoString(chunk, chunkName);
        }

        public void Tick()
        {
            if (m_Env != null) m_Env.Tick();
        }

        public void Dispose()
        {
            // A second Dispose returns here, so the hooks and the environment are released only
            // once.
            if (m_Env == null) return;
            if (onDisposing != null)
            {
                try { onDisposing(m_Env); }
                catch (System.Exception e) { UnityEngine.Debug.LogWarning("onDisposing: " + e.Message); }
            }
            try { m_Env.Dispose(); }
            catch (System.Exception e) { UnityEngine.Debug.LogWarning("LuaEnv.Dispose: " + e.Message); }
            // Leaves current untouched if a newer adapter has already replaced it.
            if (current == this) current = null;
            m_Env = null;
        }
    }
}
