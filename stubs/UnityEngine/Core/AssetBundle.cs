// Stand-in for Unity's AssetBundle (not the engine). Stand-in format:
//   A bundle is a zip archive with one entry per asset. An asset is found by its entry path or file name,
//   with or without extension, case-insensitively ("Assets/Lua/Main.lua.bytes" answers to that path,
//   "assets/lua/main.lua", "Main.lua.bytes" and "Main.lua").
//   Any entry loads as a TextAsset (text and bytes). Entries ending in ".prefab" load as a prefab: a GameObject
//   of the entry's name kept out of the scene and the player loop (Instantiate copies it into the scene).
//   ".shader" entries load as a Shader of the entry's name, read from the entry's text (see Shader.FromText:
//   Shader "<name>", Pass and property lines); ".mat" entries as a Material of the entry's name whose shader
//   is named by the entry's text (empty text: "Standard"). ".wav", ".ogg" and ".mp3" entries load as an AudioClip
//   of the entry's name (nothing is decoded).
//   The manifest bundle holds an entry "assetbundlemanifest" with one line per bundle, "bundle: dep dep",
//   loaded as AssetBundleManifest.
//   LoadFromFile(path, crc, offset) reads the zip stored at that offset of the file (e.g. inside an APK).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); name = ""; }
        internal TextAsset(string name, byte[] bytes) { this.name = name; m_Bytes = bytes; }
        public string text => Encoding.UTF8.GetString(m_Bytes);
        public byte[] bytes => (byte[])m_Bytes.Clone();
        public long dataSize => m_Bytes.Length;
        public override string ToString() => text;
    }

    public class AssetBundleManifest : Object
    {
        readonly Dictionary<string, string[]> m_Deps = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> m_Order = new List<string>();

        internal AssetBundleManifest(string text)
        {
            name = "AssetBundleManifest";
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                int colon = line.IndexOf(':');
                if (line.Length == 0 || line[0] == '#' || colon <= 0) continue;
                var bundle = line.Substring(0, colon).Trim();
                if (!m_Deps.ContainsKey(bundle)) m_Order.Add(bundle);
                m_Deps[bundle] = line.Substring(colon + 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public string[] GetAllAssetBundles() => m_Order.ToArray();
        public string[] GetDirectDependencies(string assetBundleName) => m_Deps.TryGetValue(assetBundleName, out var d) ? (string[])d.Clone() : new string[0];
        public string[] GetAllDependencies(string assetBundleName)
        {
            var seen = new List<string>();
            void Walk(string b)
            {
                if (!m_Deps.TryGetValue(b, out var d)) return;
                foreach (var x in d) if (!seen.Contains(x) && !string.Equals(x, assetBundleName, StringComparison.OrdinalIgnoreCase)) { seen.Add(x); Walk(x); }
            }
            Walk(assetBundleName);
            return seen.ToArray();
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset => allAssets.Length > 0 ? allAssets[0] : null;
        public Object[] allAssets { get; internal set; } = new Object[0];
    }

    public class AssetBundle : Object
    {
        sealed class Entry { public string path, nameNoExt, pathNoExt, file; public byte[] data; public Object natural; public TextAsset text; }

        static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();
        readonly List<Entry> m_Entries = new List<Entry>();
        string m_SourcePath;

        AssetBundle() { }

        // Loading

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0, 0);
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0);
        /// <summary>
        /// The crc argument is never checked, whereas Unity compares a non-zero crc with the
        /// bundle's contents and fails the load when they differ.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            string key = Path.GetFullPath(path) + "@" + offset;
            foreach (var b in s_Loaded)
                if (b.m_SourcePath == key)
                {
                    Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            byte[] data;
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if ((long)offset > fs.Length) throw new IOException("offset past the end of the file");
                fs.Position = (long)offset;
                data = new byte[fs.Length - (long)offset];
                int read = 0;
                while (read < data.Length) { int n = fs.Read(data, read, data.Length - read); if (n <= 0) break; read += n; }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = Open(ZipPart(data), Path.GetFileName(path));
            if (bundle != null) bundle.m_SourcePath = key;
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => LoadFromFileAsync(path, 0, 0);
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) => LoadFromFileAsync(path, crc, 0);
        /// <summary>
        /// The request is already complete when it is returned, because the load runs synchronously
        /// inside this call, whereas Unity loads in the background and the request finishes on a
        /// later frame.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset) => Done(LoadFromFile(path, crc, offset));

        public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromMemory(binary, 0);
        /// <summary>
        /// The crc argument is ignored here too, whereas Unity checks a non-zero value against the
        /// data before loading.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc) => binary == null ? null : Open(binary, "");
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) => Done(LoadFromMemory(binary));
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary, uint crc) => Done(LoadFromMemory(binary, crc));

        // The bytes of the zip that starts at data[0]: up to the first end-of-central-directory record that
        // belongs to it (a zip stored inside another file, e.g. an APK, is followed by the outer file's data).
        static byte[] ZipPart(byte[] data)
        {
            for (int i = 0; i + 22 <= data.Length; i++)
            {
                if (data[i] != 0x50 || data[i + 1] != 0x4b || data[i + 2] != 5 || data[i + 3] != 6) continue;
                long cdSize = BitConverter.ToUInt32(data, i + 12), cdOffset = BitConverter.ToUInt32(data, i + 16);
                int comment = BitConverter.ToUInt16(data, i + 20);
                if (cdOffset + cdSize != i || i + 22 + comment > data.Length) continue;
                if (i + 22 + comment == data.Length) return data;
                var part = new byte[i + 22 + comment];
                Array.Copy(data, part, part.Length);
                return part;
            }
            return data;
        }

        static AssetBundleCreateRequest Done(AssetBundle b)
        {
            var r = new AssetBundleCreateRequest { assetBundle = b };
            r.SetDone();
            return r;
        }

        static AssetBundle Open(byte[] data, string name)
        {
            var bundle = new AssetBundle { name = name };
            try
            {
                using var zip = new ZipArchive(new MemoryStream(data, false), ZipArchiveMode.Read);
                foreach (var e in zip.Entries)
                {
                    if (e.FullName.EndsWith("/")) continue;
                    using var s = e.Open();
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    string p = e.FullName.Replace('\\', '/');
                    string file = Path.GetFileName(p);
                    string dir = Path.GetDirectoryName(p)?.Replace('\\', '/');
                    string noExt = Path.GetFileNameWithoutExtension(p);
                    bundle.m_Entries.Add(new Entry
                    {
                        path = p, file = file, nameNoExt = noExt,
                        pathNoExt = string.IsNullOrEmpty(dir) ? noExt : dir + "/" + noExt,
                        data = ms.ToArray()
                    });
                }
            }
            catch (InvalidDataException)
            {
                Debug.LogError("Failed to read data for the AssetBundle '" + name + "'.");
                return null;
            }
            s_Loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_Loaded.ToArray();

        // Assets

        // With a type, the first entry of that name whose asset fits the type wins, as in Unity; else the first of that name.
        Entry Find(string name, Type type = null)
        {
            if (string.IsNullOrEmpty(name)) return null;
            name = name.Replace('\\', '/');
            string noExt = Path.GetFileNameWithoutExtension(name);
            string dir = Path.GetDirectoryName(name)?.Replace('\\', '/');
            string pathNoExt = string.IsNullOrEmpty(dir) ? noExt : dir + "/" + noExt;
            bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            Entry first = null;
            bool Fits(Entry e) { first = first ?? e; return type == null || Load(e, type) != null; }
            foreach (var e in m_Entries) if ((Eq(e.path, name) || Eq(e.file, name)) && Fits(e)) return e;
            foreach (var e in m_Entries) if ((Eq(e.pathNoExt, name) || Eq(e.nameNoExt, name)) && Fits(e)) return e;
            foreach (var e in m_Entries) if ((Eq(e.pathNoExt, pathNoExt) || Eq(e.nameNoExt, pathNoExt)) && Fits(e)) return e;
            return first;
        }

        Object Natural(Entry e)
        {
            if (e.natural) return e.natural;
            string ext = Path.GetExtension(e.path).ToLowerInvariant();
            if (ext == ".prefab") e.natural = new GameObject(e.nameNoExt, true);
            else if (ext == ".shader") e.natural = Shader.FromText(e.nameNoExt, Encoding.UTF8.GetString(e.data));
            else if (ext == ".wav" || ext == ".ogg" || ext == ".mp3") e.natural = new AudioClip { name = e.nameNoExt };
            else if (ext == ".mat")
            {
                string shader = Encoding.UTF8.GetString(e.data).Trim();
                if (shader.Length == 0) shader = "Standard";
                e.natural = new Material(Shader.Find(shader) ?? new Shader(shader)) { name = e.nameNoExt };
            }
            else if (e.nameNoExt.Equals("assetbundlemanifest", StringComparison.OrdinalIgnoreCase)) e.natural = new AssetBundleManifest(Encoding.UTF8.GetString(e.data));
            else e.natural = Text(e);
            return e.natural;
        }

        TextAsset Text(Entry e)
        {
            if (!e.text) e.text = new TextAsset(e.nameNoExt, e.data);
            return e.text;
        }

        Object Load(Entry e, Type type)
        {
            if (e == null) return null;
            var o = Natural(e);
            if (type == null || type.IsInstanceOfType(o)) return o;
            if (type.IsAssignableFrom(typeof(TextAsset))) return Text(e);
            return null;
        }

        public Object LoadAsset(string name) => Load(Find(name), typeof(Object));
        public Object LoadAsset(string name, Type type) => Load(Find(name, type), type);
        public T LoadAsset<T>(string name) where T : Object => Load(Find(name, typeof(T)), typeof(T)) as T;

        public AssetBundleRequest LoadAssetAsync(string name) => LoadAssetAsync(name, typeof(Object));
        public AssetBundleRequest LoadAssetAsync<T>(string name) => LoadAssetAsync(name, typeof(T));
        /// <summary>
        /// The asset is loaded synchronously and the request is marked done before it is returned,
        /// whereas Unity's request completes on a later frame.
        /// </summary>
        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            var o = Load(Find(name, type), type);
            var r = new AssetBundleRequest { allAssets = o ? new[] { o } : new Object[0] };
            r.SetDone();
            return r;
        }

        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        public T[] LoadAllAssets<T>() where T : Object
        {
            var l = new List<T>();
            foreach (var e in m_Entries) if (Load(e, typeof(T)) is T t) l.Add(t);
            return l.ToArray();
        }
        public Object[] LoadAllAssets(Type type)
        {
            var l = new List<Object>();
            foreach (var e in m_Entries) { var o = Load(e, type); if (o) l.Add(o); }
            return l.ToArray();
        }

        public string[] GetAllAssetNames()
        {
            var l = new List<string>();
            foreach (var e in m_Entries) l.Add(e.path.ToLowerInvariant());
            return l.ToArray();
        }

        public bool Contains(string name) => Find(name) != null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_Loaded.Remove(this);
            if (unloadAllLoadedObjects)
                foreach (var e in m_Entries)
                {
                    if (e.natural) ObjectOps.DestroyNow(e.natural);
                    if (e.text) ObjectOps.DestroyNow(e.text);
                }
            m_Entries.Clear();
            m_Destroyed = true;
        }

        internal static void Reset() => s_Loaded.Clear();
    }
}
