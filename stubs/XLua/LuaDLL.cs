// Stand-in for xLua's LuaDLL.Lua (not xLua): the raw Lua calls the project makes, mapped onto KeraLua,
// and the native modules it opens (json over System.Text.Json; protobuf is not available).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using KeraLua;
using KLua = KeraLua.Lua;

namespace XLua
{
    // A class, not a namespace, so `using XLua;` reaches LuaDLL.Lua as the project's calls need.
    public static class LuaDLL
    {
        public delegate int lua_CSFunction(IntPtr L);

        public static class Lua
        {
            static KLua S(IntPtr L)
            {
                return KLua.FromIntPtr(L);
            }

            public static int luaL_ref(IntPtr L)
            {
                return S(L).Ref(LuaRegistry.Index);
            }

            public static void lua_getref(IntPtr L, int reference)
            {
                S(L).RawGetInteger(LuaRegistry.Index, reference);
            }

            public static void lua_pushstring(IntPtr L, string str)
            {
                S(L).PushString(str);
            }

            public static int lua_pcall(IntPtr L, int nArgs, int nResults, int errfunc)
            {
                return (int)S(L).PCall(nArgs, nResults, errfunc);
            }

            public static int lua_gettop(IntPtr L)
            {
                return S(L).GetTop();
            }

            public static void lua_settop(IntPtr L, int newTop)
            {
                S(L).SetTop(newTop);
            }

            public static string lua_tostring(IntPtr L, int index)
            {
                return S(L).ToString(index, false);
            }

            public static void luaL_getmetatable(IntPtr L, string meta)
            {
                S(L).GetField(LuaRegistry.Index, meta);
            }

            public static int xlua_getglobal(IntPtr L, string name)
            {
                S(L).GetGlobal(name);
                return 0;
            }

            // ---- native modules ----

            const string JsonModuleLua = @"
    local enc, dec, safe, null = ...
    local error = error
    local M = {null = null}
    if safe then
      M.encode = function(v) local ok, r = enc(v) if ok then return r end return nil, r end
      M.decode = function(s) local ok, r = dec(s) if ok then return r end return nil, r end
    else
      M.encode = function(v) local ok, r = enc(v) if ok then return r end error(r, 2) end
      M.decode = function(s) local ok, r = dec(s) if ok then return r end error(r, 2) end
    end
    return M
    ";

            const string ProtobufModuleLua = @"
    local name = ...
    return setmetatable({}, {__index = function(_, k)
      return function() error(name .. '.' .. tostring(k) .. ': protobuf is not available in the xLua stand-in', 2) end
    end})
    ";

            static readonly KeraLua.LuaFunction s_Encode = JsonEncode;
            static readonly KeraLua.LuaFunction s_Decode = JsonDecode;

            /// <summary>
            /// The module has only encode, decode and null; unlike lua-cjson, it has no settings
            /// such as encode_sparse_array or encode_number_precision and no new.
            /// </summary>
            public static int LoadCJson(IntPtr L) { return OpenJson(L, false); }
            public static int LoadCJsonSafe(IntPtr L) { return OpenJson(L, true); }
            /// <summary>
            /// rapidjson gets the cjson module here, unlike lua-rapidjson, which also offers array,
            /// object, load, dump and options for encode.
            /// </summary>
            public static int LoadRapidJson(IntPtr L) { return OpenJson(L, false); }
            /// <summary>
            /// Each field of this module is a function that only raises an error, unlike a real pb
            /// module, whose functions load schemas and encode and decode messages.
            /// </summary>
            public static int LoadProtobuf(IntPtr L) { return OpenProtobuf(L, "pb"); }
            public static int LoadProtobufUnsafe(IntPtr L) { return OpenProtobuf(L, "pb_unsafe"); }

            static int OpenJson(IntPtr L, bool safe)
            {
                KLua l = S(L);
                l.LoadString(JsonModuleLua, "xlua_json");
                l.PushCFunction(s_Encode);
                l.PushCFunction(s_Decode);
                l.PushBoolean(safe);
                l.PushLightUserData(IntPtr.Zero);
                if (l.PCall(4, 1, 0) != LuaStatus.OK) throw new LuaException(l.ToString(-1, false));
                return 1;
            }

            static int OpenProtobuf(IntPtr L, string name)
            {
                KLua l = S(L);
                l.LoadString(ProtobufModuleLua, "xlua_pb");
                l.PushString(name);
                if (l.PCall(1, 1, 0) != LuaStatus.OK) throw new LuaException(l.ToString(-1, false));
                return 1;
            }

            // (value) -> true, json | false, message
            static int JsonEncode(IntPtr L)
            {
                KLua l = S(L);
                try
                {
                    var ms = new MemoryStream();
                    using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = true }))
                        Encode(l, 1, w, 0);
                    l.PushBoolean(true);
                    l.PushBuffer(ms.ToArray());
                }
                catch (Exception e)
                {
                    l.SetTop(1);
                    l.PushBoolean(false);
                    l.PushString(e.Message);
                }
                return 2;
            }

            static void Encode(KLua l, int idx, Utf8JsonWriter w, int depth)
            {
                if (depth > 1000) throw new InvalidDataException("Cannot serialise, excessive nesting (1001)");
                switch (l.Type(idx))
                {
                    case LuaType.Nil: w.WriteNullValue(); return;
                    case LuaType.Boolean: w.WriteBooleanValue(l.ToBoolean(idx)); return;
                    case LuaType.Number:
                        if (l.IsInteger(idx)) { w.WriteNumberValue(l.ToInteger(idx)); return; }
                        double d = l.ToNumber(idx);
                        if (double.IsNaN(d) || double.IsInfinity(d)) throw new InvalidDataException("Cannot serialise number: must not be NaN or Infinity");
                        // Floats are written in shortest round-trip form, so 0.1 + 0.2 gives
                        // 0.30000000000000004, where lua-cjson by default keeps 14 significant
                        // digits and writes 0.3.
                        w.WriteNumberValue(d);
                        return;
                    case LuaType.String: w.WriteStringValue(l.ToString(idx, false)); return;
                    case LuaType.LightUserData:
                        if (l.ToUserData(idx) == IntPtr.Zero) { w.WriteNullValue(); return; }
                        break;
                    case LuaType.Table:
                        EncodeTable(l, l.AbsIndex(idx), w, depth);
                        return;
                }
                throw new InvalidDataException("Cannot serialise " + l.TypeName(idx) + ": type not supported");
            }

            static void EncodeTable(KLua l, int t, Utf8JsonWriter w, int depth)
            {
                l.CheckStack(4);
                // an array: keys exactly 1..n with n > 0
                long count = 0, max = 0;
                bool array = true;
                l.PushNil();
                while (l.Next(t))
                {
                    count++;
                    if (array && l.IsInteger(-2) && l.ToInteger(-2) >= 1) max = Math.Max(max, l.ToInteger(-2));
                    else array = false;
                    l.Pop(1);
                }
                // Keys 1, 2 and 4 give count 3 and max 4, so that table is written as an object
                // with keys "1", "2" and "4", where lua-cjson writes an array with null in the
                // gap, or raises an excessively sparse array error when the gaps are large.
                if (array && count > 0 && max == count)
                {
                    w.WriteStartArray();
                    for (long i = 1; i <= count; i++)
                    {
                        l.RawGetInteger(t, i);
                        Encode(l, -1, w, depth + 1);
                        l.Pop(1);
                    }
                    w.WriteEndArray();
                    return;
                }
                w.WriteStartObject();
                l.PushNil();
                while (l.Next(t))
                {
                    string key;
                    switch (l.Type(-2))
                    {
                        case LuaType.String: key = l.ToString(-2, false); break;
                        case LuaType.Number:
                            key = l.IsInteger(-2) ? l.ToInteger(-2).ToString(CultureInfo.InvariantCulture)
                                : l.ToNumber(-2).ToString("R", CultureInfo.InvariantCulture);
                            break;
                        default: throw new InvalidDataException("Cannot serialise " + l.TypeName(-2) + ": table key must be a number or string");
                    }
                    w.WritePropertyName(key);
                    Encode(l, -1, w, depth + 1);
                    l.Pop(1);
                }
                w.WriteEndObject();
            }

            // (string) -> true, value | false, message
            static int JsonDecode(IntPtr L)
            {
                KLua l = S(L);
                try
                {
                    if (l.Type(1) != LuaType.String) throw new ArgumentException("bad argument #1 to 'decode' (string expected, got " + l.TypeName(1) + ")");
                    using (JsonDocument doc = JsonDocument.Parse(l.ToBuffer(1, false), new JsonDocumentOptions { MaxDepth = 1000 }))
                    {
                        l.PushBoolean(true);
                        Decode(l, doc.RootElement);
                    }
                }
                catch (Exception e)
                {
                    l.SetTop(1);
                    l.PushBoolean(false);
                    l.PushString(e.Message);
                }
                return 2;
            }

            static void Decode(KLua l, JsonElement e)
            {
                l.CheckStack(4);
                switch (e.ValueKind)
                {
                    case JsonValueKind.Object:
                        l.NewTable();
                        foreach (JsonProperty p in e.EnumerateObject())
                        {
                            Decode(l, p.Value);
                            l.SetField(-2, p.Name);
                        }
                        return;
                    case JsonValueKind.Array:
                        l.NewTable();
                        long i = 1;
                        foreach (JsonElement x in e.EnumerateArray())
                        {
                            Decode(l, x);
                            l.RawSetInteger(-2, i++);
                        }
                        return;
                    case JsonValueKind.String: l.PushString(e.GetString()); return;
                    case JsonValueKind.Number:
                        {
                            string raw = e.GetRawText();
                            long n;
                            if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && e.TryGetInt64(out n)) l.PushInteger(n);
                            else l.PushNumber(e.GetDouble());
                            return;
                        }
                    case JsonValueKind.True: l.PushBoolean(true); return;
                    case JsonValueKind.False: l.PushBoolean(false); return;
                    default: l.PushLightUserData(IntPtr.Zero); return;
                }
            }
        }
    }
}
