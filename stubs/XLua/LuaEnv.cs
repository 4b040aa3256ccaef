// Stand-in for xLua's LuaEnv (not xLua): one Lua 5.4 state through KeraLua.
using System;
using System.Collections.Generic;
using System.Text;
using KeraLua;
using KLua = KeraLua.Lua;

namespace XLua
{
    public delegate byte[] CustomLoader(ref string filepath);

    public class LuaException : Exception
    {
        public LuaException(string message) : base(message)
        {
        }
    }

    public class LuaEnv : IDisposable
    {
        internal KLua lua;
        internal ObjectTranslator translator;
        internal readonly List<CustomLoader> customLoaders = new List<CustomLoader>();
        readonly List<KeraLua.LuaFunction> m_Buildins = new List<KeraLua.LuaFunction>();

        public LuaTable Global { get; private set; }

        public IntPtr L { get { return lua != null ? lua.Handle : IntPtr.Zero; } }

        public LuaEnv()
        {
            lua = new KLua(true);
            lua.Encoding = Encoding.UTF8;
            // The boot chunk run here defines only the globals CS and typeof; unlike xLua, no
            // global xlua table with hotfix or private_accessible is made.
            translator = new ObjectTranslator(this, lua);
            lua.PushGlobalTable();
            Global = new LuaTable(lua.Ref(LuaRegistry.Index), this);
        }

        internal void ThrowIfDisposed()
        {
            if (lua == null) throw new InvalidOperationException("LuaEnv already disposed");
        }

        public object[] DoString(string chunk, string chunkName = "chunk", LuaTable env = null)
        {
            ThrowIfDisposed();
            int top = lua.GetTop();
            try
            {
                int eh = translator.PushTraceback(lua);
                if (lua.LoadBuffer(Encoding.UTF8.GetBytes(chunk), chunkName) != LuaStatus.OK)
                    throw new LuaException(lua.ToString(-1, false));
                if (env != null)
                {
                    env.Push(lua);
                    if (lua.SetUpValue(-2, 1) == null) lua.Pop(1);
                }
                if (lua.PCall(0, -1, eh) != LuaStatus.OK)
                    throw new LuaException(lua.ToString(-1, false));
                return translator.PopResults(lua, eh);
            }
            finally
            {
                if (lua != null) lua.SetTop(top);
            }
        }

        // require() asks these loaders, in order, after package.preload and before Lua's own
        // searchers; the module chunk is named after the path the loader hands back.
        public void AddLoader(CustomLoader loader)
        {
            ThrowIfDisposed();
            customLoaders.Add(loader);
        }

        // require(name) opens the module with the given C function (through package.preload).
        public void AddBuildin(string name, LuaDLL.lua_CSFunction initer)
        {
            ThrowIfDisposed();
            KeraLua.LuaFunction fn = p =>
            {
                KLua l = KLua.FromIntPtr(p);
                int top = l.GetTop();
                try
                {
                    int n = initer(p);
                    l.PushBoolean(true);
                    l.Insert(-(n + 1));
                    return n + 1;
                }
                catch (Exception e)
                {
                    l.SetTop(top);
                    l.PushBoolean(false);
                    l.PushString("opening " + name + ": " + e.Message);
                    return 2;
                }
            };
            m_Buildins.Add(fn);
            int top0 = lua.GetTop();
            lua.GetGlobal("package");
            lua.GetField(-1, "preload");
            translator.PushChecked(lua, fn);
            lua.SetField(-2, name);
            lua.SetTop(top0);
        }

        // Releases the references that finalized LuaTable/LuaFunction objects left behind.
        public void Tick()
        {
            if (lua != null) translator.ReleasePending(lua);
        }

        public void GC()
        {
            if (lua == null) return;
            translator.ReleasePending(lua);
            lua.GarbageCollector(LuaGC.Collect, 0);
        }

        public void Dispose()
        {
            if (lua == null) return;
            KLua l = lua;
            // The state is closed even while delegates made from Lua functions are still alive,
            // unlike xLua, whose Dispose throws InvalidOperationException in that case.
            l.Close();
            translator.Closed();
            lua = null;
            Global = null;
            m_Buildins.Clear();
        }
    }
}
