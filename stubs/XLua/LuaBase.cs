// Stand-in for xLua's LuaBase, LuaTable and LuaFunction (not xLua): registry references into a LuaEnv.
using System;
using KeraLua;
using KLua = KeraLua.Lua;

namespace XLua
{
    public abstract class LuaBase : IDisposable
    {
        protected bool disposed;
        protected readonly int luaReference;
        protected readonly LuaEnv luaEnv;

        protected LuaBase(int reference, LuaEnv luaenv)
        {
            luaReference = reference;
            luaEnv = luaenv;
        }

        ~LuaBase()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        public virtual void Dispose(bool disposeManagedResources)
        {
            if (disposed) return;
            disposed = true;
            // A finalizer runs on another thread, so it only queues the reference for Tick.
            if (luaEnv.lua == null) return;
            if (disposeManagedResources) luaEnv.lua.Unref(LuaRegistry.Index, luaReference);
            else luaEnv.translator.pendingUnref.Enqueue(luaReference);
        }

        internal LuaEnv Env { get { return luaEnv; } }

        internal void Push(KLua l)
        {
            // Pushing a disposed reference throws here, while xLua's push does not check for
            // disposal.
            if (disposed) throw new ObjectDisposedException(GetType().Name);
            l.RawGetInteger(LuaRegistry.Index, luaReference);
        }

        internal KLua Begin(out int top, out int eh)
        {
            luaEnv.ThrowIfDisposed();
            if (disposed) throw new ObjectDisposedException(GetType().Name);
            KLua l = luaEnv.lua;
            top = l.GetTop();
            eh = luaEnv.translator.PushTraceback(l);
            return l;
        }
    }

    public class LuaTable : LuaBase
    {
        internal LuaTable(int reference, LuaEnv luaenv) : base(reference, luaenv)
        {
        }

        public TValue Get<TValue>(string key)
        {
            return Get<string, TValue>(key);
        }

        public TValue Get<TKey, TValue>(TKey key)
        {
            int top, eh;
            KLua l = Begin(out top, out eh);
            try
            {
                ObjectTranslator tr = luaEnv.translator;
                tr.PushHelper(l, ObjectTranslator.Helper.Get);
                Push(l);
                tr.Push(l, key);
                tr.PCall(l, 2, 1, eh);
                return (TValue)tr.GetAs(l, -1, typeof(TValue));
            }
            finally { l.SetTop(top); }
        }

        public void Set<TKey, TValue>(TKey key, TValue value)
        {
            int top, eh;
            KLua l = Begin(out top, out eh);
            try
            {
                ObjectTranslator tr = luaEnv.translator;
                tr.PushHelper(l, ObjectTranslator.Helper.Set);
                Push(l);
                tr.Push(l, key);
                tr.Push(l, value);
                tr.PCall(l, 3, 0, eh);
            }
            finally { l.SetTop(top); }
        }

        // "a.b.c": each step indexes the value the previous one gave; a missing step gives nil.
        public T GetInPath<T>(string path)
        {
            int top, eh;
            KLua l = Begin(out top, out eh);
            try
            {
                ObjectTranslator tr = luaEnv.translator;
                tr.PushHelper(l, ObjectTranslator.Helper.GetPath);
                Push(l);
                l.PushString(path);
                tr.PCall(l, 2, 1, eh);
                return (T)tr.GetAs(l, -1, typeof(T));
            }
            finally { l.SetTop(top); }
        }

        // Raw traversal; pairs whose key does not convert to TKey are skipped.
        public void ForEach<TKey, TValue>(Action<TKey, TValue> action)
        {
            int top, eh;
            KLua l = Begin(out top, out eh);
            try
            {
                ObjectTranslator tr = luaEnv.translator;
                Push(l);
                int t = l.GetTop();
                l.PushNil();
                while (l.Next(t))
                {
                    if (tr.Convertible(l, -2, typeof(TKey)))
                    {
                        TKey k = (TKey)tr.GetAs(l, -2, typeof(TKey));
                        TValue v = (TValue)tr.GetAs(l, -1, typeof(TValue));
                        action(k, v);
                    }
                    l.Pop(1);
                }
            }
            finally { if (luaEnv.lua != null) luaEnv.lua.SetTop(top); }
        }

        public override string ToString()
        {
            return "table :" + luaReference;
        }
    }

    public class LuaFunction : LuaBase
    {
        internal LuaFunction(int reference, LuaEnv luaenv) : base(reference, luaenv)
        {
        }

        // Returns the function's results, or null when it returns none.
        public object[] Call(params object[] args)
        {
            int top, eh;
            KLua l = Begin(out top, out eh);
            try
            {
                ObjectTranslator tr = luaEnv.translator;
                Push(l);
                int n = args != null ? args.Length : 0;
                l.CheckStack(n + 2);
                for (int i = 0; i < n; i++) tr.Push(l, args[i]);
                tr.PCall(l, n, -1, eh);
                return tr.PopResults(l, eh);
            }
            finally { if (luaEnv.lua != null) luaEnv.lua.SetTop(top); }
        }

        // Delegate of type T over this function (Action, Action<float>, Func<...> ...).
        public T Cast<T>()
        {
            int top, eh;
            KLua l = Begin(out top, out eh);
            try
            {
                Push(l);
                return (T)(object)luaEnv.translator.GetDelegate(l, -1, typeof(T));
            }
            finally { l.SetTop(top); }
        }

        internal object CallFor(object[] args, Type ret)
        {
            int top, eh;
            KLua l = Begin(out top, out eh);
            try
            {
                ObjectTranslator tr = luaEnv.translator;
                Push(l);
                l.CheckStack(args.Length + 2);
                foreach (object a in args) tr.Push(l, a);
                bool none = ret == typeof(void);
                tr.PCall(l, args.Length, none ? 0 : 1, eh);
                if (none) return null;
                if (l.Type(-1) == LuaType.Nil)
                    return ret.IsValueType ? Activator.CreateInstance(ret) : null;
                return tr.GetAs(l, -1, ret);
            }
            finally { if (luaEnv.lua != null) luaEnv.lua.SetTop(top); }
        }

        public override string ToString()
        {
            return "function :" + luaReference;
        }
    }
}
