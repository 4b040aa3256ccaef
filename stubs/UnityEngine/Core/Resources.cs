// Stand-in for Unity's Resources (not the engine): Load reads files under <AppContext.BaseDirectory>/Resources,
// matched with or without extension. Any file loads as a TextAsset; ".prefab" files as a prefab GameObject;
// a ".json" file asked for as a ScriptableObject type is an instance of that type whose serialized fields
// (public or [SerializeField]) are filled from the JSON object (object references stay null).
// Other asset types are not read from files (Load gives null).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Object> s_BuiltIn = new Dictionary<string, Object>();

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        static string FindFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string full = Path.Combine(Root, path.Replace('\\', '/'));
            if (File.Exists(full)) return full;
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            string name = Path.GetFileName(full);
            foreach (var f in Directory.GetFiles(dir))
                if (string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            var file = FindFile(path);
            if (file == null) return null;
            Type want0 = systemTypeInstance ?? typeof(Object);
            if (typeof(ScriptableObject).IsAssignableFrom(want0) && !want0.IsAbstract && file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                string k = file + "|" + want0.FullName;
                if (s_Cache.TryGetValue(k, out var cached) && cached) return cached;
                var so = ScriptableObject.CreateInstance(want0);
                so.name = Path.GetFileNameWithoutExtension(file);
                using (var doc = JsonDocument.Parse(File.ReadAllText(file))) Fill(so, doc.RootElement);
                s_Cache[k] = so;
                return so;
            }
            bool prefab = file.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase);
            Type natural = prefab ? typeof(GameObject) : typeof(TextAsset);
            Type want = systemTypeInstance ?? typeof(Object);
            if (!want.IsAssignableFrom(natural) && !(prefab && want.IsAssignableFrom(typeof(TextAsset)))) return null;
            bool asText = !want.IsAssignableFrom(natural);
            string key = file + (asText ? "|text" : "");
            if (s_Cache.TryGetValue(key, out var o) && o) return o;
            string name = Path.GetFileNameWithoutExtension(file);
            o = prefab && !asText ? new GameObject(name, true) : new TextAsset(name, File.ReadAllBytes(file));
            s_Cache[key] = o;
            return o;
        }

        // Sets the object's serialized fields from a JSON object, as the engine's serializer would.
        static void Fill(object target, JsonElement json)
        {
            if (json.ValueKind != JsonValueKind.Object) return;
            for (var t = target.GetType(); t != null && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    if (json.TryGetProperty(f.Name, out var v)) f.SetValue(target, Convert(v, f.FieldType));
                }
        }

        static object Convert(JsonElement v, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type) || v.ValueKind == JsonValueKind.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
            if (type == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
            if (type.IsEnum) return Enum.ToObject(type, v.GetInt64());
            if (type.IsPrimitive) return System.Convert.ChangeType(v.GetDouble(), type, System.Globalization.CultureInfo.InvariantCulture);
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var et = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                if (v.ValueKind == JsonValueKind.Array) foreach (var e in v.EnumerateArray()) items.Add(Convert(e, et));
                if (type.IsArray) { var a = Array.CreateInstance(et, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var l = (IList)Activator.CreateInstance(type);
                foreach (var x in items) l.Add(x);
                return l;
            }
            var o = Activator.CreateInstance(type);
            Fill(o, v);
            return o;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = typeof(T).FullName + "|" + path;
            if (s_BuiltIn.TryGetValue(key, out var o) && o) return (T)o;
            // This creates an empty T named after the path, with no asset data behind it; Unity
            // returns its engine's own built-in asset for that path.
            var t = (T)Activator.CreateInstance(typeof(T), true);
            t.name = Path.GetFileNameWithoutExtension(path);
            s_BuiltIn[key] = t;
            return t;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive<T>().ToArray();

        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload is GameObject || assetToUnload is Component || assetToUnload is AssetBundle)
            {
                Debug.LogError("UnloadAsset may only be used on individual assets and can not be used on GameObject's / Components / AssetBundles or GameManagers");
                return;
            }
            if (assetToUnload) assetToUnload.m_Destroyed = true;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // The returned operation is already done and nothing is freed; Unity unloads unused
            // assets over later frames before its operation completes.
            var op = new AsyncOperation();
            op.SetDone();
            return op;
        }

        internal static void Reset() { s_Cache.Clear(); s_BuiltIn.Clear(); }
    }
}
