// Stand-in for xLua's ObjectTranslator (not xLua): the CS table and the bridge between C# and Lua values.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using KeraLua;
using KLua = KeraLua.Lua;
using LuaFn = KeraLua.LuaFunction;

namespace XLua
{
    public class ObjectTranslator
    {
        // Called once per LuaEnv for each C# type, right after its object metatable is
        // registered (registry[type.FullName]) and its CS type table is made.
        public static Action<IntPtr, Type> onTypeWrapped;

        // Every C function below returns (true, results...) or (false, message); the Lua
        // wrappers raise the error, so no Lua error ever unwinds through managed frames.
        const string BootLua = @"
local import, sidx, snew, ctor, oidx, onew, tostr, dcall, op, call, loadcs, gc = ...
local rawget, rawset, setmetatable, error, tostring, type = rawget, rawset, setmetatable, error, tostring, type
local gmatch, format, traceback, load = string.gmatch, string.format, debug.traceback, load

local function check(ok, ...)
  if ok then return ... end
  error((...), 2)
end

-- CS and every namespace table share this metatable; '.fqn' holds the namespace's name
local ns = {}
ns.__index = function(self, key)
  if type(key) ~= 'string' then return nil end
  local prefix = rawget(self, '.fqn')
  local fqn = prefix and (prefix .. '.' .. key) or key
  local v = check(import(fqn))
  if v == nil then v = setmetatable({['.fqn'] = fqn}, ns) end
  rawset(self, key, v)
  return v
end
ns.__call = function(self)
  error('No such type: ' .. tostring(rawget(self, '.fqn')), 2)
end
CS = setmetatable({}, ns)

typeof = function(t) return t.UnderlyingSystemType end

table.insert(package.searchers, 2, function(name)
  local code, path = check(loadcs(name))
  if code == nil then return '\n\tno CustomLoader gave ' .. name end
  local f, err = load(code, '@' .. path)
  if not f then error(format('error loading module %s from CustomLoader, %s', name, err), 2) end
  return f, path
end)

local H = {}
H.class = function(tid)
  local m = {['.xlua_tid'] = tid}
  m.__index = function(_, k) return check(sidx(tid, k)) end
  m.__newindex = function(_, k, v) return check(snew(tid, k, v)) end
  m.__call = function(_, ...) return check(ctor(tid, ...)) end
  return setmetatable({}, m)
end
H.meta = function(name, isdelegate, ops)
  local m = {__name = name, __gc = gc}
  m.__index = function(o, k) return check(oidx(o, k)) end
  m.__newindex = function(o, k, v) return check(onew(o, k, v)) end
  m.__tostring = function(o) return check(tostr(o)) end
  m.__eq = function(a, b) return check(op('__eq', a, b)) end
  if isdelegate then m.__call = function(o, ...) return check(dcall(o, ...)) end end
  for mm in gmatch(ops, '%S+') do
    m[mm] = function(a, b) return check(op(mm, a, b)) end
  end
  return m
end
H.method = function(mid) return function(...) return check(call(mid, ...)) end end
H.wrap = function(cf) return function(...) return check(cf(...)) end end
H.get = function(t, k) return t[k] end
H.set = function(t, k, v) t[k] = v end
H.getpath = function(t, path)
  for part in gmatch(path, '[^%.]+') do
    if t == nil then return nil end
    t = t[part]
  end
  return t
end
H.trace = function(e)
  if type(e) ~= 'string' then e = tostring(e) end
  return traceback(e, 2)
end
H.cache = setmetatable({}, {__mode = 'v'})
H.enums = {}
return H
";

        internal enum Helper { Class, Meta, Method, Wrap, Get, Set, GetPath, Trace, Cache, Enums }

        static readonly Dictionary<int, ObjectTranslator> s_Live = new Dictionary<int, ObjectTranslator>();
        static int s_NextId;

        static readonly LuaFn s_Import = p => Run(p, (t, l) => t.Import(l));
        static readonly LuaFn s_SIdx = p => Run(p, (t, l) => t.StaticIndex(l));
        static readonly LuaFn s_SNew = p => Run(p, (t, l) => t.StaticNewIndex(l));
        static readonly LuaFn s_Ctor = p => Run(p, (t, l) => t.Construct(l));
        static readonly LuaFn s_OIdx = p => Run(p, (t, l) => t.ObjIndex(l));
        static readonly LuaFn s_ONew = p => Run(p, (t, l) => t.ObjNewIndex(l));
        static readonly LuaFn s_ToStr = p => Run(p, (t, l) => t.ObjToString(l));
        static readonly LuaFn s_DCall = p => Run(p, (t, l) => t.DelegateCall(l));
        static readonly LuaFn s_Op = p => Run(p, (t, l) => t.Operator(l));
        static readonly LuaFn s_Call = p => Run(p, (t, l) => t.CallGroup(l));
        static readonly LuaFn s_LoadCs = p => Run(p, (t, l) => t.LoadFromCustomLoaders(l));
        static readonly LuaFn s_Gc = Collect;

        readonly LuaEnv m_Env;
        readonly int m_Id;
        readonly int[] m_Helpers = new int[10];
        readonly Dictionary<int, object> m_Objects = new Dictionary<int, object>();
        readonly Dictionary<object, int> m_Reverse = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        readonly Dictionary<object, int> m_EnumIds = new Dictionary<object, int>();
        int m_NextObj = 1;
        readonly List<Type> m_Types = new List<Type>();
        readonly Dictionary<Type, int> m_MetaRefs = new Dictionary<Type, int>();
        readonly Dictionary<Type, int> m_ClassRefs = new Dictionary<Type, int>();
        readonly HashSet<IntPtr> m_MetaPtrs = new HashSet<IntPtr>();
        readonly List<Group> m_Groups = new List<Group>();
        readonly Dictionary<(Type, string, bool), int> m_GroupRefs = new Dictionary<(Type, string, bool), int>();
        readonly Dictionary<IntPtr, WeakReference<DelegateBridge>> m_Bridges = new Dictionary<IntPtr, WeakReference<DelegateBridge>>();
        internal readonly ConcurrentQueue<int> pendingUnref = new ConcurrentQueue<int>();

        sealed class Group
        {
            public Type type;
            public string name;
            public bool isStatic;
            public MethodBase[] methods;
            public bool[] ext;
        }

        sealed class LuaError : Exception
        {
            public LuaError(string message) : base(message) { }
        }

        internal ObjectTranslator(LuaEnv env, KLua l)
        {
            m_Env = env;
            m_Id = ++s_NextId;
            s_Live[m_Id] = this;
            if (l.LoadString(BootLua, "xlua_boot") != LuaStatus.OK)
                throw new LuaException(l.ToString(-1, false));
            LuaFn[] fns = { s_Import, s_SIdx, s_SNew, s_Ctor, s_OIdx, s_ONew, s_ToStr, s_DCall, s_Op, s_Call, s_LoadCs, s_Gc };
            foreach (LuaFn f in fns)
            {
                l.PushInteger(m_Id);
                l.PushCClosure(f, 1);
            }
            if (l.PCall(fns.Length, 1, 0) != LuaStatus.OK)
                throw new LuaException(l.ToString(-1, false));
            string[] names = { "class", "meta", "method", "wrap", "get", "set", "getpath", "trace", "cache", "enums" };
            for (int i = 0; i < names.Length; i++)
            {
                l.GetField(-1, names[i]);
                m_Helpers[i] = l.Ref(LuaRegistry.Index);
            }
            l.Pop(1);
        }

        internal void Closed()
        {
            s_Live.Remove(m_Id);
            m_Objects.Clear();
            m_Reverse.Clear();
            m_EnumIds.Clear();
        }

        internal void ReleasePending(KLua l)
        {
            int r;
            while (pendingUnref.TryDequeue(out r)) l.Unref(LuaRegistry.Index, r);
            if (m_Bridges.Count > 256)
            {
                var dead = new List<IntPtr>();
                DelegateBridge b;
                foreach (var kv in m_Bridges) if (!kv.Value.TryGetTarget(out b)) dead.Add(kv.Key);
                foreach (IntPtr p in dead) m_Bridges.Remove(p);
            }
        }

        // ---- plumbing ----

        static int Run(IntPtr p, Func<ObjectTranslator, KLua, int> body)
        {
            KLua l = KLua.FromIntPtr(p);
            int top = l.GetTop();
            try
            {
                ObjectTranslator t;
                if (!s_Live.TryGetValue((int)l.ToInteger(KLua.UpValueIndex(1)), out t))
                    throw new LuaError("LuaEnv already disposed");
                int n = body(t, l);
                l.CheckStack(2);
                l.PushBoolean(true);
                l.Insert(-(n + 1));
                return n + 1;
            }
            catch (Exception e)
            {
                l.SetTop(top);
                l.PushBoolean(false);
                l.PushString(ErrorText(e));
                return 2;
            }
        }

        internal static string ErrorText(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            if (e is LuaError || e is LuaException) return e.Message;
            return "c# exception:" + e.GetType().FullName + ": " + e.Message;
        }

        static int Collect(IntPtr p)
        {
            try
            {
                KLua l = KLua.FromIntPtr(p);
                ObjectTranslator t;
                if (!s_Live.TryGetValue((int)l.ToInteger(KLua.UpValueIndex(1)), out t)) return 0;
                IntPtr block = l.ToUserData(1);
                if (block == IntPtr.Zero) return 0;
                int id = Marshal.ReadInt32(block);
                object o;
                int cur;
                if (t.m_Objects.Remove(id, out o) && o != null && t.m_Reverse.TryGetValue(o, out cur) && cur == id)
                    t.m_Reverse.Remove(o);
            }
            catch (Exception)
            {
            }
            return 0;
        }

        internal void PushHelper(KLua l, Helper h)
        {
            l.RawGetInteger(LuaRegistry.Index, m_Helpers[(int)h]);
        }

        internal int PushTraceback(KLua l)
        {
            l.CheckStack(4);
            PushHelper(l, Helper.Trace);
            return l.GetTop();
        }

        internal void PCall(KLua l, int nargs, int nresults, int eh)
        {
            if (l.PCall(nargs, nresults, eh) != LuaStatus.OK)
                throw new LuaException(l.ToString(-1, false));
        }

        // Pushes a Lua function that calls fn and raises fn's (false, message) answers.
        internal void PushChecked(KLua l, LuaFn fn)
        {
            PushHelper(l, Helper.Wrap);
            l.PushCFunction(fn);
            PCall(l, 1, 1, 0);
        }

        internal object[] PopResults(KLua l, int below)
        {
            int n = l.GetTop() - below;
            if (n <= 0) return null;
            var r = new object[n];
            for (int i = 0; i < n; i++) r[i] = GetAs(l, below + 1 + i, typeof(object));
            return r;
        }

        // ---- types ----

        static readonly Dictionary<string, Type> s_TypeByName = new Dictionary<string, Type>();

        static Type FindType(string fqn)
        {
            Type t;
            lock (s_TypeByName)
            {
                if (s_TypeByName.TryGetValue(fqn, out t)) return t;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try { t = a.GetType(fqn, false); }
                    catch (Exception) { t = null; }
                    // Open generic types are skipped, so a name such as
                    // System.Collections.Generic.List becomes a namespace table whose __call
                    // raises 'No such type'; unlike xLua, calling it with type arguments, as in
                    // CS.System.Collections.Generic.List(CS.System.Int32), does not give the
                    // closed type.
                    if (t != null && !t.IsGenericTypeDefinition) break;
                    t = null;
                }
                if (t != null) s_TypeByName[fqn] = t;
            }
            return t;
        }

        static readonly string[][] s_Ops =
        {
            new[] { "__add", "op_Addition" }, new[] { "__sub", "op_Subtraction" },
            new[] { "__mul", "op_Multiply" }, new[] { "__div", "op_Division" },
            new[] { "__unm", "op_UnaryNegation" }, new[] { "__lt", "op_LessThan" },
            new[] { "__le", "op_LessThanOrEqual" },
        };

        static string OpName(string metamethod)
        {
            if (metamethod == "__eq") return "op_Equality";
            foreach (string[] o in s_Ops) if (o[0] == metamethod) return o[1];
            return null;
        }

        // Makes the type's object metatable and CS type table on first use; returns the
        // metatable's registry reference.
        int Wrap(KLua l, Type t)
        {
            int r;
            if (m_MetaRefs.TryGetValue(t, out r)) return r;
            int tid = m_Types.Count;
            m_Types.Add(t);
            string name = t.FullName ?? t.Name;
            int top = l.GetTop();
            l.CheckStack(6);
            var ops = new System.Text.StringBuilder();
            // Metamethods come only from the op_ methods a type has, and delegate types have none,
            // so unlike xLua, where + and - combine delegates and remove one from another, two
            // delegates cannot be added or subtracted in Lua.
            foreach (string[] o in s_Ops)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
                    if (m.Name == o[1]) { ops.Append(o[0]).Append(' '); break; }
            PushHelper(l, Helper.Meta);
            l.PushString(name);
            l.PushBoolean(typeof(Delegate).IsAssignableFrom(t));
            l.PushString(ops.ToString());
            PCall(l, 3, 1, 0);
            m_MetaPtrs.Add(l.ToPointer(-1));
            l.PushCopy(-1);
            l.SetField((int)LuaRegistry.Index, name);
            r = l.Ref(LuaRegistry.Index);
            m_MetaRefs[t] = r;
            PushHelper(l, Helper.Class);
            l.PushInteger(tid);
            PCall(l, 1, 1, 0);
            m_ClassRefs[t] = l.Ref(LuaRegistry.Index);
            l.SetTop(top);
            Action<IntPtr, Type> cb = onTypeWrapped;
            if (cb != null) cb(l.Handle, t);
            return r;
        }

        void PushClass(KLua l, Type t)
        {
            Wrap(l, t);
            l.RawGetInteger(LuaRegistry.Index, m_ClassRefs[t]);
        }

        int ClassTid(KLua l, int idx)
        {
            if (l.Type(idx) != LuaType.Table || !l.GetMetaTable(idx)) return -1;
            l.PushString(".xlua_tid");
            int tid = l.RawGet(-2) == LuaType.Number ? (int)l.ToInteger(-1) : -1;
            l.Pop(2);
            return tid >= 0 && tid < m_Types.Count ? tid : -1;
        }

        // ---- members ----

        sealed class Member
        {
            public MethodBase[] methods;
            public bool[] ext;
            public PropertyInfo prop;
            public FieldInfo field;
            public Type nested;
        }

        static readonly Dictionary<(Type, string, bool), Member> s_Members = new Dictionary<(Type, string, bool), Member>();

        static Member FindMember(Type t, string name, bool isStatic)
        {
            var key = (t, name, isStatic);
            Member m;
            lock (s_Members)
            {
                if (s_Members.TryGetValue(key, out m)) return m;
                BindingFlags flags = BindingFlags.Public | (isStatic ? BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Instance);
                var ms = new List<MethodBase>();
                var ext = new List<bool>();
                foreach (MethodInfo mi in t.GetMethods(flags))
                    if (mi.Name == name && !mi.IsGenericMethodDefinition) { ms.Add(mi); ext.Add(false); }
                if (!isStatic)
                    foreach (MethodInfo mi in Extensions(name))
                        if (mi.GetParameters()[0].ParameterType.IsAssignableFrom(t)) { ms.Add(mi); ext.Add(true); }
                if (ms.Count > 0) m = new Member { methods = ms.ToArray(), ext = ext.ToArray() };
                else
                {
                    PropertyInfo best = null;
                    foreach (PropertyInfo p in t.GetProperties(flags))
                        if (p.Name == name && p.GetIndexParameters().Length == 0
                            && (best == null || p.DeclaringType.IsSubclassOf(best.DeclaringType))) best = p;
                    FieldInfo field = null;
                    if (best == null)
                        foreach (FieldInfo f in t.GetFields(flags))
                            if (f.Name == name && (field == null || f.DeclaringType.IsSubclassOf(field.DeclaringType))) field = f;
                    Type nested = isStatic && best == null && field == null ? t.GetNestedType(name, BindingFlags.Public) : null;
                    if (nested != null && nested.IsGenericTypeDefinition) nested = null;
                    // Events are never looked up, so obj.SomeEvent gives nil and
                    // obj:SomeEvent('+', fn) raises an error, unlike xLua, which adds or removes
                    // the handler that way.
                    if (best != null || field != null || nested != null)
                        m = new Member { prop = best, field = field, nested = nested };
                }
                s_Members[key] = m;
            }
            return m;
        }

        static Dictionary<string, List<MethodInfo>> s_Extensions;

        // Extension methods of the types named by [ReflectionUse] (on the type, or on a static
        // IEnumerable<Type> member), looked up in the assemblies that use this stand-in.
        static List<MethodInfo> Extensions(string name)
        {
            if (s_Extensions == null)
            {
                var found = new Dictionary<string, List<MethodInfo>>();
                var types = new HashSet<Type>();
                Assembly self = typeof(ReflectionUseAttribute).Assembly;
                string selfName = self.GetName().Name;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    bool uses = false;
                    foreach (AssemblyName r in a.GetReferencedAssemblies()) if (r.Name == selfName) { uses = true; break; }
                    if (!uses) continue;
                    Type[] ts;
                    try { ts = a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { ts = e.Types; }
                    foreach (Type t in ts)
                    {
                        if (t == null) continue;
                        if (t.IsDefined(typeof(ReflectionUseAttribute), false)) types.Add(t);
                        const BindingFlags sf = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;
                        try
                        {
                            foreach (MemberInfo mi in t.GetMembers(sf))
                            {
                                if (!mi.IsDefined(typeof(ReflectionUseAttribute), false)) continue;
                                object v = mi is FieldInfo fi ? fi.GetValue(null) : mi is PropertyInfo pi ? pi.GetValue(null) : null;
                                if (v is IEnumerable<Type> list) foreach (Type x in list) if (x != null) types.Add(x);
                            }
                        }
                        catch (Exception) { }
                    }
                }
                foreach (Type t in types)
                {
                    if (!t.IsDefined(typeof(ExtensionAttribute), false)) continue;
                    foreach (MethodInfo mi in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (mi.IsGenericMethodDefinition || !mi.IsDefined(typeof(ExtensionAttribute), false)) continue;
                        List<MethodInfo> l;
                        if (!found.TryGetValue(mi.Name, out l)) found[mi.Name] = l = new List<MethodInfo>();
                        l.Add(mi);
                    }
                }
                s_Extensions = found;
            }
            List<MethodInfo> res;
            return s_Extensions.TryGetValue(name, out res) ? res : new List<MethodInfo>();
        }

        void PushGroup(KLua l, Type t, string name, bool isStatic, Member m)
        {
            var key = (t, name, isStatic);
            int r;
            if (!m_GroupRefs.TryGetValue(key, out r))
            {
                int mid = m_Groups.Count;
                m_Groups.Add(new Group { type = t, name = name, isStatic = isStatic, methods = m.methods, ext = m.ext });
                PushHelper(l, Helper.Method);
                l.PushInteger(mid);
                PCall(l, 1, 1, 0);
                r = l.Ref(LuaRegistry.Index);
                m_GroupRefs[key] = r;
            }
            l.RawGetInteger(LuaRegistry.Index, r);
        }

        static PropertyInfo Indexer(Type t)
        {
            foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                ParameterInfo[] ip = p.GetIndexParameters();
                if (ip.Length == 1 && ip[0].ParameterType == typeof(int)) return p;
            }
            return null;
        }

        // ---- C functions ----

        int Import(KLua l)
        {
            Type t = FindType(l.ToString(1, false));
            if (t == null) { l.PushNil(); return 1; }
            PushClass(l, t);
            return 1;
        }

        int StaticIndex(KLua l)
        {
            Type t = m_Types[(int)l.ToInteger(1)];
            if (l.Type(2) != LuaType.String) { l.PushNil(); return 1; }
            string name = l.ToString(2, false);
            if (name == "UnderlyingSystemType") { Push(l, t); return 1; }
            Member m = FindMember(t, name, true);
            if (m == null) l.PushNil();
            else if (m.methods != null) PushGroup(l, t, name, true, m);
            else if (m.prop != null) Push(l, m.prop.GetGetMethod() != null ? m.prop.GetValue(null) : null);
            else if (m.field != null) Push(l, m.field.GetValue(null));
            else PushClass(l, m.nested);
            return 1;
        }

        int StaticNewIndex(KLua l)
        {
            Type t = m_Types[(int)l.ToInteger(1)];
            string name = l.Type(2) == LuaType.String ? l.ToString(2, false) : null;
            Member m = name != null ? FindMember(t, name, true) : null;
            if (m != null && m.prop != null && m.prop.GetSetMethod() != null)
                m.prop.SetValue(null, Value(l, 3, m.prop.PropertyType, name));
            else if (m != null && m.field != null && !m.field.IsInitOnly && !m.field.IsLiteral)
                m.field.SetValue(null, Value(l, 3, m.field.FieldType, name));
            else
                throw new LuaError("cannot set " + name + " on " + t.FullName + ", no such static field");
            return 0;
        }

        int Construct(KLua l)
        {
            Type t = m_Types[(int)l.ToInteger(1)];
            if (t.IsValueType && l.GetTop() == 1)
            {
                Push(l, Activator.CreateInstance(t));
                return 1;
            }
            ConstructorInfo[] ctors = t.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
            if (ctors.Length == 0) throw new LuaError(t.FullName + " has no public constructor");
            return CallBest(l, ctors, null, null, false, 2, t.FullName + " constructor");
        }

        int ObjIndex(KLua l)
        {
            object o = Self(l, 1);
            Type t = o.GetType();
            if (l.Type(2) == LuaType.String)
            {
                string name = l.ToString(2, false);
                Member m = FindMember(t, name, false);
                if (m == null) l.PushNil();
                else if (m.methods != null) PushGroup(l, t, name, false, m);
                else if (m.prop != null) Push(l, m.prop.GetGetMethod() != null ? m.prop.GetValue(o) : null);
                else Push(l, m.field.GetValue(o));
                return 1;
            }
            if (l.Type(2) == LuaType.Number)
            {
                int i = (int)l.ToNumber(2);
                if (o is Array a) { Push(l, a.GetValue(i)); return 1; }
                PropertyInfo ix = Indexer(t);
                if (ix != null && ix.GetGetMethod() != null) { Push(l, ix.GetValue(o, new object[] { i })); return 1; }
            }
            l.PushNil();
            return 1;
        }

        int ObjNewIndex(KLua l)
        {
            object o = Self(l, 1);
            Type t = o.GetType();
            if (l.Type(2) == LuaType.String)
            {
                string name = l.ToString(2, false);
                Member m = FindMember(t, name, false);
                if (m != null && m.prop != null && m.prop.GetSetMethod() != null)
                {
                    m.prop.SetValue(o, Value(l, 3, m.prop.PropertyType, name));
                    return 0;
                }
                if (m != null && m.field != null && !m.field.IsInitOnly && !m.field.IsLiteral)
                {
                    m.field.SetValue(o, Value(l, 3, m.field.FieldType, name));
                    return 0;
                }
                throw new LuaError("cannot set " + name + ", no such field");
            }
            if (l.Type(2) == LuaType.Number)
            {
                int i = (int)l.ToNumber(2);
                if (o is Array a) { a.SetValue(Value(l, 3, t.GetElementType(), "[" + i + "]"), i); return 0; }
                PropertyInfo ix = Indexer(t);
                if (ix != null && ix.GetSetMethod() != null)
                {
                    ix.SetValue(o, Value(l, 3, ix.PropertyType, "[" + i + "]"), new object[] { i });
                    return 0;
                }
            }
            throw new LuaError("cannot set " + l.TypeName(2) + " key on " + t.FullName);
        }

        int ObjToString(KLua l)
        {
            object o = Self(l, 1);
            l.PushString(o.ToString() + ": " + o.GetHashCode());
            return 1;
        }

        int DelegateCall(KLua l)
        {
            var d = Self(l, 1) as Delegate;
            if (d == null) throw new LuaError("not a delegate");
            return CallBest(l, new MethodBase[] { d.GetType().GetMethod("Invoke") }, null, d, true, 1, d.GetType().FullName);
        }

        int Operator(KLua l)
        {
            string mm = l.ToString(1, false);
            string opName = OpName(mm);
            object a, b;
            bool oa = TryGetObj(l, 2, out a), ob = TryGetObj(l, 3, out b);
            var ms = new List<MethodBase>();
            foreach (object x in new[] { a, b })
                if (x != null)
                    foreach (MethodInfo mi in x.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
                        if (mi.Name == opName && !ms.Contains(mi)) ms.Add(mi);
            if (mm == "__eq")
            {
                if (ms.Count > 0)
                    try { return CallBest(l, ms.ToArray(), null, null, false, 2, opName); }
                    catch (LuaError) { l.SetTop(3); }
                l.PushBoolean(oa && ob && Equals(a, b));
                return 1;
            }
            if (mm == "__unm") l.SetTop(2);
            return CallBest(l, ms.ToArray(), null, null, false, 2, opName);
        }

        int CallGroup(KLua l)
        {
            Group g = m_Groups[(int)l.ToInteger(1)];
            string what = g.type.FullName + "." + g.name;
            if (g.isStatic) return CallBest(l, g.methods, null, null, false, 2, what);
            object self;
            if (!TryGetObj(l, 2, out self) || !g.type.IsInstanceOfType(self))
                throw new LuaError("invalid self for " + what + " (call it as obj:" + g.name + "(...))");
            return CallBest(l, g.methods, g.ext, self, true, 2, what);
        }

        int LoadFromCustomLoaders(KLua l)
        {
            string name = l.ToString(1, false);
            foreach (CustomLoader loader in m_Env.customLoaders.ToArray())
            {
                string path = name;
                byte[] code = loader(ref path);
                if (code == null) continue;
                if (code.Length >= 3 && code[0] == 0xEF && code[1] == 0xBB && code[2] == 0xBF)
                    code = code.AsSpan(3).ToArray();
                l.PushBuffer(code);
                l.PushString(path ?? name);
                return 2;
            }
            l.PushNil();
            return 1;
        }

        object Self(KLua l, int idx)
        {
            object o;
            if (!TryGetObj(l, idx, out o) || o == null) throw new LuaError("invalid c# object");
            return o;
        }

        // ---- calls ----

        // Picks the overload whose parameters best fit the Lua arguments (count, then Lua types),
        // calls it and pushes its result followed by its ref/out values.
        int CallBest(KLua l, MethodBase[] ms, bool[] ext, object target, bool hasSelf, int first, string what)
        {
            int top = l.GetTop();
            int best = -1, bestScore = -1;
            for (int i = 0; i < ms.Length; i++)
            {
                int start = hasSelf && !(ext != null && ext[i]) ? first + 1 : first;
                int s = Score(l, ms[i].GetParameters(), start, top - start + 1);
                // The highest score wins and the first overload wins a tie, so an int and a double
                // overload are told apart by whether the Lua number is an integer (5 against 4, or
                // 2 against 5); unlike xLua, which calls the first overload in order whose
                // argument check passes.
                if (s > bestScore) { bestScore = s; best = i; }
            }
            if (best < 0) throw new LuaError("invalid arguments to " + what);
            MethodBase m = ms[best];
            bool isExt = ext != null && ext[best];
            ParameterInfo[] ps = m.GetParameters();
            int st = hasSelf && !isExt ? first + 1 : first;
            object[] args = Arguments(l, ps, st, top - st + 1);
            object ret = m is ConstructorInfo ci ? ci.Invoke(args) : m.Invoke(m.IsStatic ? null : target, args);
            l.CheckStack(ps.Length + 3);
            int n = 0;
            if (m is ConstructorInfo || ((MethodInfo)m).ReturnType != typeof(void)) { Push(l, ret); n++; }
            for (int i = 0; i < ps.Length; i++)
                if (ps[i].ParameterType.IsByRef) { Push(l, args[i]); n++; }
            return n;
        }

        static bool IsParams(ParameterInfo p, int i, int count)
        {
            return i == count - 1 && p.ParameterType.IsArray && p.IsDefined(typeof(ParamArrayAttribute), false);
        }

        int Score(KLua l, ParameterInfo[] ps, int start, int count)
        {
            int s = 0, li = start, end = start + count;
            for (int i = 0; i < ps.Length; i++)
            {
                ParameterInfo p = ps[i];
                Type pt = p.ParameterType;
                if (pt.IsByRef && p.IsOut) continue;
                if (IsParams(p, i, ps.Length))
                {
                    if (end - li == 1 && Match(l, li, pt) >= 4) { s += 4; li = end; continue; }
                    Type et = pt.GetElementType();
                    for (; li < end; li++)
                    {
                        int m = Match(l, li, et);
                        if (m == 0) return -1;
                        s += m;
                    }
                    continue;
                }
                if (li < end)
                {
                    int m = Match(l, li, pt);
                    if (m == 0) return -1;
                    s += m;
                    li++;
                }
                else if (!p.IsOptional) return -1;
            }
            return li < end ? -1 : s;
        }

        object[] Arguments(KLua l, ParameterInfo[] ps, int start, int count)
        {
            var args = new object[ps.Length];
            int li = start, end = start + count;
            for (int i = 0; i < ps.Length; i++)
            {
                ParameterInfo p = ps[i];
                Type pt = p.ParameterType;
                if (pt.IsByRef && p.IsOut)
                {
                    Type et = pt.GetElementType();
                    args[i] = et.IsValueType ? Activator.CreateInstance(et) : null;
                    continue;
                }
                if (IsParams(p, i, ps.Length))
                {
                    if (end - li == 1 && Match(l, li, pt) >= 4) { args[i] = Get(l, li, pt); li = end; continue; }
                    Type et = pt.GetElementType();
                    Array arr = Array.CreateInstance(et, Math.Max(0, end - li));
                    for (int j = 0; li < end; li++, j++) arr.SetValue(Get(l, li, et), j);
                    args[i] = arr;
                    continue;
                }
                args[i] = li < end ? Get(l, li++, pt) : Type.Missing;
            }
            return args;
        }

        object Value(KLua l, int idx, Type t, string what)
        {
            if (Match(l, idx, t) == 0) throw new LuaError("invalid value for " + what + ": " + l.TypeName(idx) + " is not " + t.Name);
            return Get(l, idx, t);
        }

        // ---- Lua -> C# ----

        static bool IsDelegateType(Type t)
        {
            return typeof(Delegate).IsAssignableFrom(t) && t != typeof(Delegate) && t != typeof(MulticastDelegate);
        }

        internal bool TryGetObj(KLua l, int idx, out object o)
        {
            o = null;
            if (l.Type(idx) != LuaType.UserData || !l.GetMetaTable(idx)) return false;
            IntPtr mt = l.ToPointer(-1);
            l.Pop(1);
            if (!m_MetaPtrs.Contains(mt)) return false;
            return m_Objects.TryGetValue(Marshal.ReadInt32(l.ToUserData(idx)), out o);
        }

        // 0 = cannot convert; higher = closer fit.
        int Match(KLua l, int idx, Type t)
        {
            if (t.IsByRef) t = t.GetElementType();
            LuaType lt = l.Type(idx);
            if (lt == LuaType.Nil || lt == LuaType.None)
                return !t.IsValueType || Nullable.GetUnderlyingType(t) != null ? 2 : 0;
            Type u = Nullable.GetUnderlyingType(t) ?? t;
            object o;
            if (lt == LuaType.UserData && TryGetObj(l, idx, out o) && o != null)
                return o.GetType() == u ? 5 : u.IsInstanceOfType(o) ? 4 : 0;
            if (u == typeof(object)) return 1;
            switch (lt)
            {
                case LuaType.Boolean:
                    return u == typeof(bool) ? 5 : 0;
                case LuaType.Number:
                    {
                        bool isInt = l.IsInteger(idx);
                        if (u.IsEnum) return 3;
                        switch (Type.GetTypeCode(u))
                        {
                            case TypeCode.Int32: case TypeCode.Int64: return isInt ? 5 : 2;
                            case TypeCode.Double: case TypeCode.Single: return isInt ? 4 : 5;
                            case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                            case TypeCode.UInt32: case TypeCode.UInt64: case TypeCode.Char: return isInt ? 4 : 1;
                            case TypeCode.Decimal: return 3;
                            case TypeCode.String: return 1;
                        }
                        return 0;
                    }
                case LuaType.String:
                    return u == typeof(string) ? 5 : u == typeof(byte[]) ? 4 : 0;
                case LuaType.Table:
                    if (u == typeof(LuaTable)) return 5;
                    if (u == typeof(Type) && ClassTid(l, idx) >= 0) return 5;
                    // A table fits only LuaTable, Type (for a class table) and arrays; unlike
                    // xLua, it is not mapped to a class, struct, List or Dictionary, so such
                    // parameters reject tables and GetAs throws InvalidCastException for those
                    // types.
                    return u.IsArray ? 2 : 0;
                case LuaType.Function:
                    return u == typeof(LuaFunction) ? 5 : IsDelegateType(u) ? 4 : 0;
                case LuaType.LightUserData:
                    return u == typeof(IntPtr) ? 5 : 0;
            }
            return 0;
        }

        object Get(KLua l, int idx, Type t)
        {
            if (t.IsByRef) t = t.GetElementType();
            Type u = Nullable.GetUnderlyingType(t) ?? t;
            switch (l.Type(idx))
            {
                case LuaType.Boolean:
                    return l.ToBoolean(idx);
                case LuaType.Number:
                    {
                        bool isInt = l.IsInteger(idx);
                        double d = l.ToNumber(idx);
                        long n = isInt ? l.ToInteger(idx) : (long)d;
                        if (u.IsEnum) return Enum.ToObject(u, n);
                        switch (Type.GetTypeCode(u))
                        {
                            case TypeCode.Int32: return (int)n;
                            case TypeCode.Int64: return n;
                            case TypeCode.Double: return d;
                            case TypeCode.Single: return (float)d;
                            case TypeCode.SByte: return (sbyte)n;
                            case TypeCode.Byte: return (byte)n;
                            case TypeCode.Int16: return (short)n;
                            case TypeCode.UInt16: return (ushort)n;
                            case TypeCode.UInt32: return (uint)n;
                            case TypeCode.UInt64: return (ulong)n;
                            case TypeCode.Char: return (char)n;
                            case TypeCode.Decimal: return (decimal)d;
                            case TypeCode.String:
                                return isInt ? n.ToString(CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture);
                        }
                        return isInt ? (object)n : d;
                    }
                case LuaType.String:
                    return u == typeof(byte[]) ? (object)l.ToBuffer(idx, false) : l.ToString(idx, false);
                case LuaType.Table:
                    {
                        if (u == typeof(Type))
                        {
                            int tid = ClassTid(l, idx);
                            if (tid >= 0) return m_Types[tid];
                        }
                        if (u.IsArray)
                        {
                            int abs = l.AbsIndex(idx);
                            Type et = u.GetElementType();
                            int len = (int)l.RawLen(abs);
                            Array arr = Array.CreateInstance(et, len);
                            for (int i = 0; i < len; i++)
                            {
                                l.RawGetInteger(abs, i + 1);
                                arr.SetValue(Value(l, -1, et, "[" + (i + 1) + "]"), i);
                                l.Pop(1);
                            }
                            return arr;
                        }
                        l.PushCopy(idx);
                        return new LuaTable(l.Ref(LuaRegistry.Index), m_Env);
                    }
                case LuaType.Function:
                    if (IsDelegateType(u)) return GetDelegate(l, idx, u);
                    l.PushCopy(idx);
                    return new LuaFunction(l.Ref(LuaRegistry.Index), m_Env);
                case LuaType.UserData:
                    {
                        object o;
                        return TryGetObj(l, idx, out o) ? o : null;
                    }
                case LuaType.LightUserData:
                    return l.ToUserData(idx);
            }
            return null;
        }

        // Strict form for ForEach keys: no number-to-string or float-to-integer conversions.
        internal bool Convertible(KLua l, int idx, Type t)
        {
            return l.Type(idx) != LuaType.Nil && (t == typeof(object) || Match(l, idx, t) >= 2);
        }

        // Conversion for values C# asks for (LuaTable.Get, results): nil only for types that can hold null.
        internal object GetAs(KLua l, int idx, Type t)
        {
            LuaType lt = l.Type(idx);
            if (lt == LuaType.Nil || lt == LuaType.None)
            {
                if (t.IsValueType && Nullable.GetUnderlyingType(t) == null)
                    throw new InvalidCastException("can not assign nil to " + t.Name);
                return null;
            }
            if (Match(l, idx, t) == 0)
                throw new InvalidCastException("can not assign lua " + l.TypeName(lt) + " to " + t.Name);
            return Get(l, idx, t);
        }

        internal Delegate GetDelegate(KLua l, int idx, Type t)
        {
            if (!IsDelegateType(t)) throw new InvalidCastException(t.Name + " is not a delegate type");
            if (l.Type(idx) != LuaType.Function) throw new InvalidCastException("can not convert lua " + l.TypeName(idx) + " to " + t.Name);
            // While a bridge lives it holds the function, so the function's address names it.
            IntPtr key = l.ToPointer(idx);
            WeakReference<DelegateBridge> wr;
            DelegateBridge b;
            if (!m_Bridges.TryGetValue(key, out wr) || !wr.TryGetTarget(out b))
            {
                l.PushCopy(idx);
                b = new DelegateBridge(new LuaFunction(l.Ref(LuaRegistry.Index), m_Env));
                m_Bridges[key] = new WeakReference<DelegateBridge>(b);
            }
            return b.Get(t);
        }

        // ---- C# -> Lua ----

        internal void Push(KLua l, object o)
        {
            switch (o)
            {
                case null: l.PushNil(); return;
                case bool b: l.PushBoolean(b); return;
                case string s: l.PushString(s); return;
                case Enum _: PushEnum(l, o); return;
                case int i: l.PushInteger(i); return;
                case long i: l.PushInteger(i); return;
                case float f: l.PushNumber(f); return;
                case double d: l.PushNumber(d); return;
                case short i: l.PushInteger(i); return;
                case byte i: l.PushInteger(i); return;
                case sbyte i: l.PushInteger(i); return;
                case ushort i: l.PushInteger(i); return;
                case uint i: l.PushInteger(i); return;
                case ulong i: l.PushInteger((long)i); return;
                case char c: l.PushInteger(c); return;
                // A decimal becomes a Lua float here, so digits past double precision are lost,
                // unlike xLua, which passes decimal to Lua without losing precision.
                case decimal m: l.PushNumber((double)m); return;
                case byte[] bytes: l.PushBuffer(bytes); return;
                case IntPtr p: l.PushLightUserData(p); return;
                case LuaBase lb:
                    if (lb.Env != m_Env) throw new InvalidOperationException("LuaTable/LuaFunction of another LuaEnv");
                    lb.Push(l);
                    return;
            }
            PushObject(l, o);
        }

        int NewUserData(KLua l, object o, int meta)
        {
            int id = m_NextObj++;
            m_Objects[id] = o;
            IntPtr block = l.NewUserData(4);
            Marshal.WriteInt32(block, id);
            l.RawGetInteger(LuaRegistry.Index, meta);
            l.SetMetaTable(-2);
            return id;
        }

        void PushObject(KLua l, object o)
        {
            Type t = o.GetType();
            int meta = Wrap(l, t);
            l.CheckStack(4);
            int id;
            if (!t.IsValueType && m_Reverse.TryGetValue(o, out id))
            {
                PushHelper(l, Helper.Cache);
                if (l.RawGetInteger(-1, id) == LuaType.UserData) { l.Remove(-2); return; }
                l.Pop(2);
            }
            id = NewUserData(l, o, meta);
            if (t.IsValueType) return;
            m_Reverse[o] = id;
            PushHelper(l, Helper.Cache);
            l.PushCopy(-2);
            l.RawSetInteger(-2, id);
            l.Pop(1);
        }

        // One userdata per enum value for the env's life, so enum values work as table keys.
        void PushEnum(KLua l, object o)
        {
            l.CheckStack(4);
            int id;
            if (m_EnumIds.TryGetValue(o, out id))
            {
                PushHelper(l, Helper.Enums);
                l.RawGetInteger(-1, id);
                l.Remove(-2);
                return;
            }
            int meta = Wrap(l, o.GetType());
            id = NewUserData(l, o, meta);
            m_EnumIds[o] = id;
            PushHelper(l, Helper.Enums);
            l.PushCopy(-2);
            l.RawSetInteger(-2, id);
            l.Pop(1);
        }

        // ---- delegates over Lua functions ----

        sealed class DelegateBridge
        {
            static readonly Dictionary<Type, Func<DelegateBridge, Delegate>> s_Factories = new Dictionary<Type, Func<DelegateBridge, Delegate>>();
            static readonly MethodInfo s_Invoke = typeof(DelegateBridge).GetMethod(nameof(Invoke));

            readonly LuaFunction m_Fn;
            readonly Dictionary<Type, Delegate> m_Made = new Dictionary<Type, Delegate>();

            public DelegateBridge(LuaFunction fn)
            {
                m_Fn = fn;
            }

            public object Invoke(object[] args, Type ret)
            {
                return m_Fn.CallFor(args, ret);
            }

            public Delegate Get(Type t)
            {
                Delegate d;
                if (m_Made.TryGetValue(t, out d)) return d;
                Func<DelegateBridge, Delegate> f;
                lock (s_Factories)
                    if (!s_Factories.TryGetValue(t, out f)) s_Factories[t] = f = Factory(t);
                d = f(this);
                m_Made[t] = d;
                return d;
            }

            static Func<DelegateBridge, Delegate> Factory(Type t)
            {
                MethodInfo inv = t.GetMethod("Invoke");
                ParameterInfo[] ps = inv.GetParameters();
                var pe = new ParameterExpression[ps.Length];
                var boxed = new Expression[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    if (ps[i].ParameterType.IsByRef) throw new NotSupportedException("ref/out parameters in " + t.Name);
                    pe[i] = Expression.Parameter(ps[i].ParameterType, ps[i].Name);
                    boxed[i] = Expression.Convert(pe[i], typeof(object));
                }
                ParameterExpression bridge = Expression.Parameter(typeof(DelegateBridge), "bridge");
                Expression call = Expression.Call(bridge, s_Invoke,
                    Expression.NewArrayInit(typeof(object), boxed), Expression.Constant(inv.ReturnType, typeof(Type)));
                Expression body = inv.ReturnType == typeof(void) ? call : Expression.Convert(call, inv.ReturnType);
                LambdaExpression inner = Expression.Lambda(t, body, pe);
                return Expression.Lambda<Func<DelegateBridge, Delegate>>(inner, bridge).Compile();
            }
        }
    }
}
