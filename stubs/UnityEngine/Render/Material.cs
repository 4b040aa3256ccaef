// Stand-in for Unity's Shader, Material and MaterialPropertyBlock (not the engine): values are kept, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly List<Shader> s_Loaded = new List<Shader>();
        /// <summary>
        /// Only these four names are found without being loaded first; Unity also finds its other
        /// built-in shaders, such as Standard, when they are included.
        /// </summary>
        static readonly HashSet<string> s_BuiltIn = new HashSet<string>(StringComparer.Ordinal)
            { "UI/Default", "Sprites/Default", "GUI/Text Shader", "Hidden/InternalErrorShader" };
        internal static readonly PropertySheet s_Globals = new PropertySheet();

        // Used by asset loading (AssetBundle .shader entries) and for the engine's built-in shaders.
        internal Shader(string name)
        {
            this.name = name;
            lock (s_Loaded) s_Loaded.Add(this);
        }

        // Pass and property names, as a loaded shader declares them.
        internal readonly List<string> m_Passes = new List<string>();
        internal readonly List<string> m_Properties = new List<string>();

        // A shader asset in the stand-in bundle format is text: an optional line Shader "<name>" (else the asset's
        // name), a line "Pass <name>" per pass, "<_Property> ..." per property, "Queue <n>" for the render queue and
        // "Unsupported" for a shader the GPU cannot run.
        internal static Shader FromText(string name, string text)
        {
            var s = new Shader(name);
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("Shader ", StringComparison.Ordinal)) s.name = line.Substring(7).Trim().Trim('"');
                else if (line.StartsWith("Pass ", StringComparison.Ordinal)) s.m_Passes.Add(line.Substring(5).Trim().Trim('"'));
                else if (line.StartsWith("_", StringComparison.Ordinal)) s.m_Properties.Add(line.Split(' ', '(', '\t')[0]);
                else if (line.StartsWith("Queue ", StringComparison.Ordinal) && int.TryParse(line.Substring(6).Trim(), out int q)) s.renderQueue = q;
                else if (line == "Unsupported") s.isSupported = false;
            }
            return s;
        }

        public int FindPropertyIndex(string propertyName) => m_Properties.IndexOf(propertyName);

        internal bool DeclaresProperty(int id)
        {
            foreach (string p in m_Properties) if (PropertyToID(p) == id) return true;
            return false;
        }

        public bool isSupported { get; internal set; } = true;
        public int renderQueue { get; internal set; } = 2000;

        // A shader is found when it was loaded (from a bundle) or is one of the engine's built-ins.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_Loaded)
            {
                for (int i = 0; i < s_Loaded.Count; i++)
                {
                    Shader s = s_Loaded[i];
                    if (s == null) { s_Loaded.RemoveAt(i--); continue; }
                    if (s.name == name) return s;
                }
            }
            return s_BuiltIn.Contains(name) ? new Shader(name) : null;
        }

        /// <summary>
        /// Ids count up from 1 in first-request order, so "_MainTex" and "_Color" get low ids once
        /// Material is touched; Unity's ids are other numbers, so only equality between ids carries
        /// over.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) { id = s_Ids.Count + 1; s_Ids.Add(name, id); }
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) => s_Globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) => s_Globals.SetFloat(id, value);
        public static float GetGlobalFloat(string name) => s_Globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) => s_Globals.GetFloat(id);
        public static void SetGlobalColor(string name, Color value) => s_Globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalColor(int id, Color value) => s_Globals.SetVector(id, value);
        public static Color GetGlobalColor(string name) => s_Globals.GetVector(PropertyToID(name));
        public static Color GetGlobalColor(int id) => s_Globals.GetVector(id);
    }

    // The values of a material, a property block or the shader globals, by property id.
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal readonly Dictionary<int, Matrix4x4> matrices = new Dictionary<int, Matrix4x4>();
        internal readonly Dictionary<int, float[]> floatArrays = new Dictionary<int, float[]>();
        internal readonly Dictionary<int, Vector4[]> vectorArrays = new Dictionary<int, Vector4[]>();

        public void SetFloat(int id, float v) => floats[id] = v;
        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetVector(int id, Vector4 v) => vectors[id] = v;
        public Vector4 GetVector(int id) => vectors.TryGetValue(id, out Vector4 v) ? v : Vector4.zero;
        public void SetTexture(int id, Texture t) => textures[id] = t;
        public Texture GetTexture(int id) => textures.TryGetValue(id, out Texture t) ? t : null;
        public void SetMatrix(int id, Matrix4x4 m) => matrices[id] = m;
        public Matrix4x4 GetMatrix(int id) => matrices.TryGetValue(id, out Matrix4x4 m) ? m : Matrix4x4.identity;

        public bool Has(int id) => floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id) || matrices.ContainsKey(id)
            || floatArrays.ContainsKey(id) || vectorArrays.ContainsKey(id);

        public bool IsEmpty => floats.Count + vectors.Count + textures.Count + matrices.Count + floatArrays.Count + vectorArrays.Count == 0;

        public void Clear()
        {
            floats.Clear(); vectors.Clear(); textures.Clear(); matrices.Clear();
            floatArrays.Clear(); vectorArrays.Clear();
        }

        public void CopyFrom(PropertySheet o)
        {
            Clear();
            foreach (var kv in o.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in o.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in o.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in o.matrices) matrices[kv.Key] = kv.Value;
            foreach (var kv in o.floatArrays) floatArrays[kv.Key] = (float[])kv.Value.Clone();
            foreach (var kv in o.vectorArrays) vectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
        }
    }

    public class Material : Object
    {
        internal PropertySheet m_Props = new PropertySheet();
        HashSet<string> m_Keywords = new HashSet<string>(StringComparer.Ordinal);
        Shader m_Shader;
        int m_RenderQueue = -1;
        internal Renderer m_Owner;    // the renderer this material is the instance of (Renderer.material)
        static readonly int s_MainTex = Shader.PropertyToID("_MainTex");
        static readonly int s_Color = Shader.PropertyToID("_Color");

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            m_Shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        internal override void AfterClone()
        {
            var props = new PropertySheet();
            props.CopyFrom(m_Props);
            m_Props = props;
            m_Keywords = new HashSet<string>(m_Keywords, StringComparer.Ordinal);
            m_Owner = null;
        }

        public Shader shader
        {
            get => m_Shader;
            set { m_Shader = value; m_RenderQueue = -1; }
        }

        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000);
            set => m_RenderQueue = value;
        }

        public bool enableInstancing { get; set; }

        /// <summary>
        /// Always _Color and _MainTex here; Unity uses the properties a shader marks with
        /// [MainColor] or [MainTexture] and falls back to these names.
        /// </summary>
        public Color color { get => GetColor(s_Color); set => SetColor(s_Color, value); }
        public Texture mainTexture { get => GetTexture(s_MainTex); set => SetTexture(s_MainTex, value); }

        public string[] shaderKeywords
        {
            get { var a = new string[m_Keywords.Count]; m_Keywords.CopyTo(a); return a; }
            set { m_Keywords.Clear(); if (value != null) foreach (string k in value) m_Keywords.Add(k); }
        }
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Props.CopyFrom(mat.m_Props);
            m_Keywords.Clear();
            m_Keywords.UnionWith(mat.m_Keywords);
            m_RenderQueue = mat.m_RenderQueue;
            enableInstancing = mat.enableInstancing;
        }

        // A property the shader declares or that has a value on this material.
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => m_Props.Has(id) || (m_Shader != null && m_Shader.DeclaresProperty(id));

        public void SetFloat(string name, float value) => m_Props.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => m_Props.SetFloat(id, value);
        public float GetFloat(string name) => m_Props.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => m_Props.GetFloat(id);
        public void SetInt(string name, int value) => m_Props.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int id, int value) => m_Props.SetFloat(id, value);
        public int GetInt(string name) => (int)m_Props.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int id) => (int)m_Props.GetFloat(id);
        public void SetColor(string name, Color value) => m_Props.SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => m_Props.SetVector(id, value);
        public Color GetColor(string name) => m_Props.GetVector(Shader.PropertyToID(name));
        public Color GetColor(int id) => m_Props.GetVector(id);
        public void SetVector(string name, Vector4 value) => m_Props.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => m_Props.SetVector(id, value);
        public Vector4 GetVector(string name) => m_Props.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => m_Props.GetVector(id);
        public void SetTexture(string name, Texture value) => m_Props.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => m_Props.SetTexture(id, value);
        public Texture GetTexture(string name) => m_Props.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => m_Props.GetTexture(id);
        public void SetMatrix(string name, Matrix4x4 value) => m_Props.SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int id, Matrix4x4 value) => m_Props.SetMatrix(id, value);
        public Matrix4x4 GetMatrix(string name) => m_Props.GetMatrix(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int id) => m_Props.GetMatrix(id);

        public int FindPass(string passName) => m_Shader != null ? m_Shader.m_Passes.IndexOf(passName) : -1;
    }

    /// <summary>
    /// Only a named object here; Unity's collection also records shader variants and can warm them
    /// up.
    /// </summary>
    public sealed class ShaderVariantCollection : Object
    {
        public ShaderVariantCollection() { name = ""; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertySheet m_Props = new PropertySheet();

        public bool isEmpty => m_Props.IsEmpty;
        public void Clear() => m_Props.Clear();

        public void SetFloat(string name, float value) => m_Props.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => m_Props.SetFloat(id, value);
        public float GetFloat(string name) => m_Props.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => m_Props.GetFloat(id);
        public void SetInt(string name, int value) => m_Props.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int id, int value) => m_Props.SetFloat(id, value);
        public int GetInt(string name) => (int)m_Props.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int id) => (int)m_Props.GetFloat(id);
        public void SetColor(string name, Color value) => m_Props.SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => m_Props.SetVector(id, value);
        public Color GetColor(string name) => m_Props.GetVector(Shader.PropertyToID(name));
        public Color GetColor(int id) => m_Props.GetVector(id);
        public void SetVector(string name, Vector4 value) => m_Props.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => m_Props.SetVector(id, value);
        public Vector4 GetVector(string name) => m_Props.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => m_Props.GetVector(id);
        public void SetTexture(string name, Texture value) => m_Props.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => m_Props.SetTexture(id, value);
        public Texture GetTexture(string name) => m_Props.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => m_Props.GetTexture(id);
        public void SetMatrix(string name, Matrix4x4 value) => m_Props.SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int id, Matrix4x4 value) => m_Props.SetMatrix(id, value);
        public Matrix4x4 GetMatrix(string name) => m_Props.GetMatrix(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int id) => m_Props.GetMatrix(id);
        public bool HasProperty(string name) => m_Props.Has(Shader.PropertyToID(name));
        public bool HasProperty(int id) => m_Props.Has(id);

        public void SetFloatArray(string name, float[] values) => SetFloatArray(Shader.PropertyToID(name), values);
        /// <summary>
        /// Each call stores a copy of whatever length is given; Unity fixes the length at the first
        /// set for a property, ignores extra items of a longer array and keeps the old values past
        /// the end of a shorter one.
        /// </summary>
        public void SetFloatArray(int id, float[] values) => m_Props.floatArrays[id] = (float[])values.Clone();
        public void SetFloatArray(string name, List<float> values) => SetFloatArray(Shader.PropertyToID(name), values);
        public void SetFloatArray(int id, List<float> values) => m_Props.floatArrays[id] = values.ToArray();
        public float[] GetFloatArray(string name) => GetFloatArray(Shader.PropertyToID(name));
        public float[] GetFloatArray(int id) => m_Props.floatArrays.TryGetValue(id, out float[] a) ? (float[])a.Clone() : null;
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int id, Vector4[] values) => m_Props.vectorArrays[id] = (Vector4[])values.Clone();
        public void SetVectorArray(string name, List<Vector4> values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int id, List<Vector4> values) => m_Props.vectorArrays[id] = values.ToArray();
        public Vector4[] GetVectorArray(string name) => GetVectorArray(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(int id) => m_Props.vectorArrays.TryGetValue(id, out Vector4[] a) ? (Vector4[])a.Clone() : null;
    }
}
