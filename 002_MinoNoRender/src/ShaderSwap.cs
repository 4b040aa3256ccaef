/*
 * Redirects materials from legacy shader names to registered replacement shaders at runtime, and
 * audits which loaded materials still use a legacy shader. Rules come from a ShaderSwapTable (an
 * explicit one or one loaded from Resources), from Register calls, or from every supported shader
 * in an AssetBundle. FixScene, FixHierarchy, FixRenderer and FixFields walk objects and send each
 * material to FixMaterial, which chooses a replacement through ReplacementFor or applies the
 * Unported policy, and updates the shared Stats counters. Classify and AuditLoadedMaterials read
 * the same rules and the s_Ours set to sort materials and report the ones still waiting for a
 * port. All state is static, and the first lookup loads the table lazily unless Init or Register
 * has already created the rule dictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MinoNo.Render
{
// Troca, em runtime, os shaders dos pacotes legados pelos portes registrados.
public static class ShaderSwap
{
    // Kill-switch.
    public static bool Enabled = true;

    // O que fazer com material SEM port.
    public static UnportedPolicy Unported = UnportedPolicy.Keep;

    // Varre campos de material de cada MonoBehaviour (materiais fora do renderer).
    public static bool FixComponentFields = true;

    /// <summary>
    /// One replacement for a source shader name; discriminator, when set, is a shader property name
    /// that the source shader must expose for this rule to match.
    /// </summary>
    private sealed class Rule
    {
        /// <summary>
        /// Null for a rule that matches any shader of that name; an empty string is stored as null
        /// by Register.
        /// </summary>
        public string discriminator;
        public Shader replacement;
        public string kind;
    }

    /// <summary>
    /// Keyed by original shader name with ordinal comparison; each list holds discriminated rules
    /// first and at most one undiscriminated rule at the end.
    /// </summary>
    private static Dictionary<string, List<Rule>> s_Rules;
    /// <summary>
    /// Hide target from the table: FixMaterial counts swaps to it as notRendered, not swapped, and
    /// AfterSwap is not called for them.
    /// </summary>
    private static Shader s_NotRendered;
    private static Shader s_UnportedOpaque;
    private static Shader s_UnportedTransparent;

    // Shaders que NOSSO codigo emite - por referencia, nao por nome.
    private static readonly HashSet<Shader> s_Ours = new HashSet<Shader>();
    /// <summary>
    /// Shader names already logged by ApplyUnported, so each name warns once for the life of the
    /// process.
    /// </summary>
    private static readonly HashSet<string> s_Warned = new HashSet<string>();

    /// <summary>
    /// Reused buffer for GetSharedMaterials, cleared before and after each use.
    /// </summary>
    private static readonly List<Material> s_Tmp = new List<Material>();
    private static readonly Dictionary<Type, FieldInfo[]> s_PrefabFields = new Dictionary<Type, FieldInfo[]>();
    /// <summary>
    /// Instance IDs of prefabs already walked by FixHierarchy; nothing in this class clears it, and
    /// Init leaves it alone.
    /// </summary>
    private static readonly HashSet<int> s_FixedPrefabs = new HashSet<int>();
    private static readonly Dictionary<Type, FieldInfo[]> s_MatFields = new Dictionary<Type, FieldInfo[]>();
    private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
    /// <summary>
    /// Player-build shader instances by name, filled once by CapturePlayerShaders and compared by
    /// reference in Classify.
    /// </summary>
    private static readonly Dictionary<string, Shader> s_PlayerByName = new Dictionary<string, Shader>(StringComparer.Ordinal);

    /// <summary>
    /// Also true after a bare Register call, which creates the dictionary without loading any
    /// table.
    /// </summary>
    public static bool IsInitialized { get { return s_Rules != null; } }

    /// <summary>
    /// Replaces the rule dictionary, so rules registered before this call are dropped; call Init
    /// first and then RegisterBundle to keep both.
    /// </summary>
    public static void Init(ShaderSwapTable table = null)
    {
        s_Rules = new Dictionary<string, List<Rule>>(StringComparer.Ordinal);
        s_Ours.Clear();

        if (table == null) table = Resources.Load<ShaderSwapTable>(ShaderSwapTable.ResourcePath);
        // The dictionary stays non-null and empty here, so EnsureInit will not try again to load
        // the table.
        if (table == null) { Debug.LogWarning("ShaderSwap: tabela Resources/MinoNo/ShaderSwapTable nao encontrada"); return; }

        // Entries with no replacement or no original name are skipped without a warning.
        foreach (ShaderSwapTable.Entry e in table.entries)
            if (e.replacement != null && !string.IsNullOrEmpty(e.originalName))
                Register(e.originalName, e.replacement, e.discriminatorProperty, e.kind);

        s_NotRendered = table.notRendered;
        s_UnportedOpaque = table.unportedOpaque;
        s_UnportedTransparent = table.unportedTransparent;
        // The special shaders go into s_Ours so FixMaterial treats materials already using them as
        // done and does not process them again.
        foreach (Shader s in new[] { s_NotRendered, s_UnportedOpaque, s_UnportedTransparent })
            if (s != null) s_Ours.Add(s);
    }

    private static void EnsureInit()
    {
        // Runs only while no dictionary exists; a Register call made first therefore stops the
        // table from ever being loaded lazily.
        if (s_Rules == null) Init();
    }

    // Entrada explicita. Regras COM discriminador vao para a frente da lista.
    public static void Register(string originalName, Shader replacement,
                                string discriminatorProperty = null, string kind = "port")
    {
        // Creating the dictionary here lets Register run before Init, but it also makes EnsureInit
        // skip loading the table afterwards.
        if (s_Rules == null) s_Rules = new Dictionary<string, List<Rule>>(StringComparer.Ordinal);
        if (replacement == null || string.IsNullOrEmpty(originalName)) return;

        List<Rule> list;
        if (!s_Rules.TryGetValue(originalName, out list)) s_Rules[originalName] = list = new List<Rule>();

        // reregistro troca, nao empilha
        list.RemoveAll(r => r.discriminator == (string.IsNullOrEmpty(discriminatorProperty) ? null : discriminatorProperty));
        var rule = new Rule
        {
            discriminator = string.IsNullOrEmpty(discriminatorProperty) ? null : discriminatorProperty,
            replacement = replacement, kind = kind
        };
        // Discriminated rules are inserted at the front so ReplacementFor tests them before the
        // catch-all; the newest one ends up first.
        if (rule.discriminator != null) list.Insert(0, rule);
        else list.Add(rule);
        // Each replacement is remembered by reference, so a material already using it counts as
        // ported even when its shader name equals a legacy name.
        s_Ours.Add(replacement);
    }

    // Registra TODOS os shaders suportados do bundle.
    public static int RegisterBundle(AssetBundle bundle)
    {
        int n = 0;
        foreach (Shader s in bundle.LoadAllAssets<Shader>())
        {
            if (s == null || !s.isSupported) continue;
            Register(s.name, s);
            n++;
        }
        return n;
    }

    // O equivalente de Shader.Find(), mas consultando as trocas.
    public static Shader Find(string name)
    {
        EnsureInit();
        List<Rule> list;
        if (s_Rules.TryGetValue(name, out list))
        {
            foreach (Rule r in list)
                if (r.discriminator == null) return r.replacement;
        }
        if (s_Rules.TryGetValue(name, out list) && list.Count > 0)
            return list[0].replacement;

        Shader orig = Shader.Find(name);
        return (orig != null && orig.isSupported) ? orig : null;
    }

    // O replacement de UM shader de origem: a primeira regra sem discriminador ou
    // cujo discriminador existe no shader; na falta, a ultima registrada para o nome.
    public static Shader ReplacementFor(Shader original)
    {
        EnsureInit();
        if (original == null) return null;
        List<Rule> list;
        if (!s_Rules.TryGetValue(original.name, out list) || list.Count == 0) return null;
        foreach (Rule r in list)
            if (r.discriminator == null || original.FindPropertyIndex(r.discriminator) >= 0)
                return r.replacement;
        // This is reached only when every rule is discriminated and none matched. Because of
        // Insert(0), the first entry is the discriminated rule that was registered last.
        return list[0].replacement;
    }

    private static void Count(Dictionary<string, int> d, string k)
    {
        // TryGetValue leaves v at 0 for a missing key, so the first Count for a key stores 1.
        int v; d.TryGetValue(k, out v); d[k] = v + 1;
    }

    // Troca o shader de UM material. Idempotente.
    public static bool FixMaterial(Material m)
    {
        if (!Enabled || m == null) return false;
        EnsureInit();
        Stats.materialsSeen++;

        Shader cur = m.shader;
        // A shader that this class emits means the material was already handled; this is what
        // makes repeated passes over the same objects harmless.
        if (cur != null && s_Ours.Contains(cur)) { Stats.alreadyPorted++; return false; }

        string name = cur != null ? cur.name : null;
        if (string.IsNullOrEmpty(name))
        {
            Stats.missingShader++;
            return ApplyUnported(m, "<sem shader>");
        }

        // For example, with rules [A needs _Mask, B catch-all] for a name, a shader that has _Mask
        // gets A and any other gets B.
        Shader to = ReplacementFor(cur);
        if (to == null) return ApplyUnported(m, name);

        // Swaps to the hide shader are counted per original name apart from real ports.
        if (to == s_NotRendered) { Stats.notRendered++; Count(Stats.notRenderedByName, name); }
        else { Stats.swapped++; Count(Stats.swappedByName, name); }
        Swap(m, cur, to);
        // The callback sees only swaps to visible shaders; fallbacks applied by ApplyUnported
        // never reach it.
        if (AfterSwap != null && to != s_NotRendered) AfterSwap(m);
        return true;
    }

    // Chamado depois de cada troca para um shader visivel.
    public static Action<Material> AfterSwap;

    // Troca o shader preservando as keywords e uma renderQueue propria do material.
    private static void Swap(Material m, Shader from, Shader to)
    {
        int rq = m.renderQueue;
        // For example, old shader queue 2000 and material queue 2450 gives a queue to restore; a
        // material reading 2000 takes on the new shader's queue.
        bool restoreQueue = from != null && rq != from.renderQueue;

        // Keywords are read before the assignment and written back after it, so the enabled
        // keyword set carries over to the new shader.
        string[] kw = m.shaderKeywords;
        m.shader = to;
        m.shaderKeywords = kw;

        if (restoreQueue) m.renderQueue = rq;

    }

    // Material sem port: aplica a politica Unported (manter, esconder ou fallback).
    private static bool ApplyUnported(Material m, string name)
    {
        // A material whose shader still works on this GPU is left alone and not counted, whatever
        // the policy.
        if (m.shader != null && m.shader.isSupported) return false;
        Stats.unported++;
        Count(Stats.unportedByName, name);
        if (s_Warned.Add(name))
            Debug.LogWarning("ShaderSwap: sem port para '" + name + "' (politica " + Unported + ")");

        Shader to = null;
        if (Unported == UnportedPolicy.Hide) to = s_NotRendered;
        else if (Unported == UnportedPolicy.Fallback)
            to = m.renderQueue > 2450 ? s_UnportedTransparent : s_UnportedOpaque;
        if (to == null) return false;

        Stats.fallbackApplied++;
        Swap(m, m.shader, to);
        return true;
    }

    /// <summary>
    /// Counts the materials changed, including a particle system's trail material, which is not
    /// part of the shared materials list.
    /// </summary>
    public static int FixRenderer(Renderer r)
    {
        if (r == null) return 0;
        int n = 0;
        s_Tmp.Clear();
        r.GetSharedMaterials(s_Tmp);
        foreach (Material m in s_Tmp)
            if (FixMaterial(m)) n++;
        var ps = r as ParticleSystemRenderer;
        if (ps != null && ps.trailMaterial != null && FixMaterial(ps.trailMaterial)) n++;
        s_Tmp.Clear();
        return n;
    }

    // Renderers, UI, terreno e campos de componentes; prefabs referenciados por
    // campos sao tratados uma unica vez.
    public static int FixHierarchy(GameObject go, bool includeInactive = true)
    {
        if (go == null) return 0;
        int n = 0;
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(includeInactive))
            n += FixRenderer(r);
        foreach (UnityEngine.UI.Graphic g in go.GetComponentsInChildren<UnityEngine.UI.Graphic>(includeInactive))
        {
            // Graphic.material falls back to the default material, which is skipped so shared
            // built-in UI materials are not changed.
            Material m = g.material;
            if (m != null && m != g.defaultMaterial && FixMaterial(m)) n++;
        }
        foreach (Terrain t in go.GetComponentsInChildren<Terrain>(includeInactive))
            if (t.materialTemplate != null && FixMaterial(t.materialTemplate)) n++;

        if (FixComponentFields)
        {
            go.GetComponentsInChildren<MonoBehaviour>(includeInactive, s_Behaviours);
            // Prefabs are gathered first and walked after the loop, because the recursive
            // FixHierarchy call refills the shared s_Behaviours list.
            List<GameObject> prefabs = null;
            foreach (MonoBehaviour mb in s_Behaviours)
            {
                n += FixFields(mb);
                if (mb != null) CollectPrefabRefs(mb, ref prefabs);
            }
            s_Behaviours.Clear();
            if (prefabs != null)
            {
                foreach (GameObject p in prefabs)
                    if (p != null && s_FixedPrefabs.Add(p.GetInstanceID()))
                        n += FixHierarchy(p, true);
            }
        }
        return n;
    }

    /// <summary>
    /// Cached per type: serialized GameObject, GameObject[] and List&lt;GameObject&gt; fields,
    /// public or marked SerializeField and not NonSerialized, from the type and its user base
    /// classes.
    /// </summary>
    private static FieldInfo[] PrefabFields(Type t)
    {
        FieldInfo[] cached;
        if (s_PrefabFields.TryGetValue(t, out cached)) return cached;
        var list = new List<FieldInfo>();
        for (Type c = t; c != null && c != typeof(MonoBehaviour); c = c.BaseType)
        {
            // The walk stops at the first base type in a UnityEngine namespace, so engine base
            // classes have no fields scanned.
            if ((c.Namespace ?? "").StartsWith("UnityEngine", StringComparison.Ordinal)) break;
            foreach (FieldInfo f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsNotSerialized) continue;
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                Type ft = f.FieldType;
                if (ft == typeof(GameObject) || ft == typeof(GameObject[]) || ft == typeof(List<GameObject>))
                    list.Add(f);
            }
        }
        cached = list.ToArray();
        s_PrefabFields[t] = cached;
        return cached;
    }

    private static void CollectPrefabRefs(MonoBehaviour mb, ref List<GameObject> into)
    {
        foreach (FieldInfo f in PrefabFields(mb.GetType()))
        {
            object v = f.GetValue(mb);
            var one = v as GameObject;
            // The object cast skips Unity's null override, so a destroyed reference still reaches
            // AddPrefab, where Unity's check drops it.
            if ((object)one != null) { AddPrefab(one, ref into); continue; }
            var many = v as IEnumerable<GameObject>;
            if (many != null) foreach (GameObject g in many) AddPrefab(g, ref into);
        }
    }

    // So prefabs (fora de cena) ainda nao tratados.
    private static void AddPrefab(GameObject g, ref List<GameObject> into)
    {
        // An invalid scene means the object is not in any loaded scene, so only prefab assets
        // pass; instances in a scene are covered by the scene walk.
        if (g == null || g.scene.IsValid() || s_FixedPrefabs.Contains(g.GetInstanceID())) return;
        if (into == null) into = new List<GameObject>();
        into.Add(g);
    }

    /// <summary>
    /// Same walk and filters as PrefabFields, but for Material, Material[] and List&lt;Material&gt;
    /// fields; the result is cached per type.
    /// </summary>
    private static FieldInfo[] MaterialFields(Type t)
    {
        FieldInfo[] cached;
        if (s_MatFields.TryGetValue(t, out cached)) return cached;
        var list = new List<FieldInfo>();
        for (Type c = t; c != null && c != typeof(MonoBehaviour); c = c.BaseType)
        {
            if ((c.Namespace ?? "").StartsWith("UnityEngine", StringComparison.Ordinal)) break;
            foreach (FieldInfo f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsNotSerialized) continue;
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                Type ft = f.FieldType;
                if (ft == typeof(Material) || ft == typeof(Material[]) || ft == typeof(List<Material>))
                    list.Add(f);
            }
        }
        cached = list.ToArray();
        s_MatFields[t] = cached;
        return cached;
    }

    /// <summary>
    /// Takes any UnityEngine.Object, so it works on ScriptableObjects as well; returns the number
    /// of field materials that FixMaterial changed.
    /// </summary>
    public static int FixFields(UnityEngine.Object mb)
    {
        if (mb == null) return 0;
        int n = 0;
        foreach (FieldInfo f in MaterialFields(mb.GetType()))
        {
            object v = f.GetValue(mb);
            var one = v as Material;
            if ((object)one != null) { n += FixField(one); continue; }
            var arr = v as Material[];
            if (arr != null) { foreach (Material m in arr) n += FixField(m); continue; }
            var list = v as List<Material>;
            if (list != null) foreach (Material m in list) n += FixField(m);
        }
        return n;
    }

    private static int FixField(Material m)
    {
        if (m == null) return 0;
        // Counts every non-null field material, changed or not; a material shared by several
        // fields is counted once per field.
        Stats.fieldMaterials++;
        return FixMaterial(m) ? 1 : 0;
    }

    // Conta materiais em campos de componentes que ainda tem port pendente.
    public static int EscapedFieldMaterials(GameObject go, List<string> names = null)
    {
        if (go == null) return 0;
        EnsureInit();
        int n = 0;
        go.GetComponentsInChildren<MonoBehaviour>(true, s_Behaviours);
        foreach (MonoBehaviour mb in s_Behaviours)
        {
            if (mb == null) continue;
            foreach (FieldInfo f in MaterialFields(mb.GetType()))
            {
                object v = f.GetValue(mb);
                var one = v as Material;
                // A single material is wrapped in an array so arrays, lists and single fields go
                // through one loop.
                IEnumerable<Material> mats = (object)one != null ? new[] { one } : v as IEnumerable<Material>;
                if (mats == null) continue;
                foreach (Material m in mats)
                {
                    if (m == null || m.shader == null || s_Ours.Contains(m.shader) || ReplacementFor(m.shader) == null) continue;
                    n++;
                    if (names != null)
                        names.Add(mb.GetType().Name + "." + f.Name + ":" + m.shader.name +
                                  (m.shader.isSupported ? "" : " [sem suporte nesta GPU]"));
                }
            }
        }
        s_Behaviours.Clear();
        return n;
    }

    public static int FixScene(Scene s)
    {
        if (!s.IsValid() || !s.isLoaded) return 0;
        int n = 0;
        foreach (GameObject go in s.GetRootGameObjects())
            n += FixHierarchy(go, true);
        // Only the active scene's skybox is fixed, since RenderSettings belongs to the active
        // scene.
        if (SceneManager.GetActiveScene() == s && RenderSettings.skybox != null && FixMaterial(RenderSettings.skybox))
            n++;
        return n;
    }

    private static bool s_PlayerCaptured;

    // Captura a tabela do PLAYER uma unica vez.
    public static int CapturePlayerShaders()
    {
        if (s_PlayerCaptured) return s_PlayerByName.Count;
        s_PlayerCaptured = true;
        foreach (string n in OriginalShaderNames.FromBundles)
        {
            Shader s = Shader.Find(n);
            if (s != null) s_PlayerByName[n] = s;
        }
        return s_PlayerByName.Count;
    }

    public static bool PlayerShadersCaptured { get { return s_PlayerCaptured; } }

    /// <summary>
    /// Result of Classify, checked in the order Error, Ours, Unknown, Player, then Original or
    /// OriginalNoPort.
    /// </summary>
    public enum MaterialClass
    {
        Ours,
        Player,
        Original,
        OriginalNoPort,
        Unknown,
        Error,
    }

    public static MaterialClass Classify(Material m, out string shaderName)
    {
        EnsureInit();
        Shader s = m != null ? m.shader : null;
        shaderName = s != null ? s.name : "<sem shader>";

        // A null material, a missing shader and Unity's built-in error shader all count as Error.
        if (s == null || shaderName == "Hidden/InternalErrorShader") return MaterialClass.Error;
        if (s_Ours.Contains(s)) return MaterialClass.Ours;
        // Names outside the bundle list are not legacy shaders, so they are reported as Unknown
        // and never checked for a port.
        if (!OriginalShaderNames.FromBundles.Contains(shaderName)) return MaterialClass.Unknown;

        // por instancia, NAO por nome
        Shader pl;
        // A same-named shader from elsewhere is a different instance, so it does not match and
        // falls through to the port check.
        if (s_PlayerByName.TryGetValue(shaderName, out pl) && pl == s) return MaterialClass.Player;

        return ReplacementFor(s) != null ? MaterialClass.Original : MaterialClass.OriginalNoPort;
    }

    // ---- auditoria ------------------------------------------------------------
    public sealed class AuditResult
    {
        /// <summary>
        /// scanned counts reached materials; fail counts reported failures, which may outnumber
        /// failures because that list is capped at maxList.
        /// </summary>
        public int scanned, ours, player, unknown, error, fail, unreachable;
        public readonly List<string> failures = new List<string>();
        public readonly Dictionary<string, int> unknownByShader = new Dictionary<string, int>();
        public readonly Dictionary<string, int> errorByMaterial = new Dictionary<string, int>();
        public string ToJson()
        {
            var b = new StringBuilder("{");
            b.Append($"\"scanned\":{scanned},\"ours\":{ours},\"player\":{player},\"unknown\":{unknown},\"error\":{error},\"fail\":{fail},\"unreachable\":{unreachable},");
            b.Append("\"failures\":[");
            for (int i = 0; i < failures.Count; i++) { if (i > 0) b.Append(','); b.Append('"').Append(Esc(failures[i])).Append('"'); }
            b.Append("],");
            AppendDict(b, "unknownByShader", unknownByShader); b.Append(',');
            AppendDict(b, "errorByMaterial", errorByMaterial);
            return b.Append('}').ToString();
        }
    }
    /// <summary>
    /// Backslashes are escaped before quotes, so the backslash added for a quote is not doubled:
    /// a"b becomes a\"b.
    /// </summary>
    private static string Esc(string s) { return s.Replace("\\", "\\\\").Replace("\"", "\\\""); }
    private static void AppendDict(StringBuilder b, string k, Dictionary<string, int> d)
    {
        b.Append('"').Append(k).Append("\":{"); bool first = true;
        foreach (KeyValuePair<string, int> kv in d)
        { if (!first) b.Append(','); first = false; b.Append('"').Append(Esc(kv.Key)).Append("\":").Append(kv.Value); }
        b.Append('}');
    }

    /// <summary>
    /// Reached materials by instance ID, each with the first path that reached it.
    /// </summary>
    private struct ReachSet
    {
        public Dictionary<int, KeyValuePair<Material, string>> reach;
    }
    private static void AddReach(Material m, string via, ref ReachSet a)
    {
        if (m == null) return;
        int id = m.GetInstanceID();
        // The first path wins, so a material reached by a renderer keeps that path even if a field
        // or the runtime scan finds it later.
        if (!a.reach.ContainsKey(id)) a.reach[id] = new KeyValuePair<Material, string>(m, via);
    }

    /// <summary>
    /// Collects reachable materials, classifies each once, and reports legacy ones; reported
    /// removes duplicates across calls, and confirm with minHits delays a report until a material
    /// fails in that many passes in a row.
    /// </summary>
    public static AuditResult AuditLoadedMaterials(HashSet<int> reported = null,
                                                   Dictionary<int, int> confirm = null,
                                                   int minHits = 1, int maxList = 64,
                                                   GameObject root = null)
    {
        EnsureInit();
        var a = new ReachSet { reach = new Dictionary<int, KeyValuePair<Material, string>>() };

        // 1. materiais alcancaveis por renderer, UI, terreno e campos de componentes
        foreach (Renderer r in root != null
                     ? root.GetComponentsInChildren<Renderer>(true)
                     : UnityEngine.Object.FindObjectsByType<Renderer>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (r == null) continue;
            s_Tmp.Clear();
            r.GetSharedMaterials(s_Tmp);
            foreach (Material m in s_Tmp) AddReach(m, r.GetType().Name + ":" + r.name, ref a);
            var ps = r as ParticleSystemRenderer;
            if (ps != null) AddReach(ps.trailMaterial, "ParticleTrail:" + ps.name, ref a);
        }
        s_Tmp.Clear();
        foreach (UnityEngine.UI.Graphic g in root != null
                     ? root.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)
                     : UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Graphic>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (g == null) continue;
            Material m = g.material;
            if (m != null && m != g.defaultMaterial) AddReach(m, "UI:" + g.name, ref a);
        }
        foreach (Terrain t in root != null
                     ? root.GetComponentsInChildren<Terrain>(true)
                     : UnityEngine.Object.FindObjectsByType<Terrain>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (t != null) AddReach(t.materialTemplate, "Terrain:" + t.name, ref a);
        }
        // guarda o CAMPO que tocou cada material
        foreach (MonoBehaviour mb in root != null
                     ? root.GetComponentsInChildren<MonoBehaviour>(true)
                     : UnityEngine.Object.FindObjectsByType<MonoBehaviour>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (mb == null) continue;
            var fs = MaterialFields(mb.GetType());
            if (fs.Length == 0) continue;
            foreach (FieldInfo f in fs)
            {
                object v = f.GetValue(mb);
                string fld = mb.GetType().Name + "." + f.Name + ":" + mb.name;
                var one = v as Material;
                if (one != null) { AddReach(one, fld, ref a); continue; }
                var many = v as System.Collections.Generic.IEnumerable<Material>;
                if (many != null) foreach (Material mm in many) AddReach(mm, fld, ref a);
            }
        }
        // The skybox and ScriptableObject fields are project-wide, so a root-limited audit skips
        // them.
        if (root == null)   // so no escopo global
        {
            AddReach(RenderSettings.skybox, "skybox", ref a);
            foreach (ScriptableObject so in Resources.FindObjectsOfTypeAll<ScriptableObject>())
            {
                if (so == null) continue;
                foreach (FieldInfo f in MaterialFields(so.GetType()))
                {
                    object v = f.GetValue(so);
                    string fld = so.GetType().Name + "." + f.Name + ":" + so.name;
                    var one = v as Material;
                    if (one != null) { AddReach(one, fld, ref a); continue; }
                    var many = v as System.Collections.Generic.IEnumerable<Material>;
                    if (many != null) foreach (Material mm in many) AddReach(mm, fld, ref a);
                }
            }
        }

        // 2. materiais em memoria: id negativo = runtime (entra na auditoria);
        //    asset nao alcancado com shader original so e contado.
        int unreachable = 0;
        foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (m == null) continue;
            int id = m.GetInstanceID();
            // Runtime-created materials join the audit even when nothing reached them; those
            // already reached keep their first path.
            if (id < 0) { AddReach(m, "runtime", ref a); continue; }
            if (a.reach.ContainsKey(id)) continue;
            MaterialClass mc = Classify(m, out _);
            // Unreached legacy assets are only counted, since an asset that is loaded but not in
            // use may never render.
            if (mc == MaterialClass.Original || mc == MaterialClass.OriginalNoPort) unreachable++;
        }

        // 3. confirmacao + classificacao UMA vez por material alcancado
        var rep = new AuditResult { unreachable = unreachable };
        HashSet<int> live = confirm != null ? new HashSet<int>() : null;
        foreach (KeyValuePair<int, KeyValuePair<Material, string>> kv in a.reach)
        {
            Material m = kv.Value.Key; rep.scanned++;
            string name; MaterialClass c = Classify(m, out name);
            switch (c)
            {
                case MaterialClass.Ours: rep.ours++; break;
                case MaterialClass.Player: rep.player++; break;
                case MaterialClass.Unknown: rep.unknown++;
                    Count(rep.unknownByShader, name); break;
                case MaterialClass.Error: rep.error++;
                    Count(rep.errorByMaterial, m.name + "|" + name + "|" + kv.Value.Value); break;
                default:
                    int id = kv.Key;
                    if (confirm != null)
                    {
                        live.Add(id);
                        // With minHits 3, a material failing its first pass gets 1 hit and waits;
                        // on its third failing pass it reaches 3 and is reported.
                        int hits; confirm.TryGetValue(id, out hits); confirm[id] = hits = hits + 1;
                        // This break leaves the switch, so waiting materials are neither counted
                        // in fail nor added to reported.
                        if (hits < minHits) break;   // aguarda minHits passagens
                    }
                    // With no reported set every failing pass counts; with one, a material is
                    // counted only the first time its ID is added.
                    if (reported == null || reported.Add(id))
                    { rep.fail++; if (rep.failures.Count < maxList)
                        rep.failures.Add(m.name + "|" + name + "|" + c + "|" +
                                         (id < 0 ? "runtime" : "asset") + "|" + kv.Value.Value); }
                    break;
            }
        }
        // descarta as confirmacoes de materiais que nao apareceram nesta passagem
        if (live != null)
        {
            // Only this pass's failing materials are in live, so any material that passed or
            // vanished loses its hit count and must start again.
            var gone = new List<int>();
            foreach (int id in confirm.Keys) if (!live.Contains(id)) gone.Add(id);
            foreach (int id in gone) confirm.Remove(id);
        }
        return rep;
    }

    public sealed class SwapStats
    {
        /// <summary>
        /// Running totals from FixMaterial and FixField; they grow on every call, including repeat
        /// visits, until ResetStats.
        /// </summary>
        public int materialsSeen, swapped, alreadyPorted, notRendered,
                 unported, missingShader, fallbackApplied, fieldMaterials;
        public readonly Dictionary<string, int> swappedByName = new Dictionary<string, int>();
        public readonly Dictionary<string, int> unportedByName = new Dictionary<string, int>();
        public readonly Dictionary<string, int> notRenderedByName = new Dictionary<string, int>();
        public string ToJson()
        {
            var b = new StringBuilder("{");
            b.Append($"\"materialsSeen\":{materialsSeen},\"swapped\":{swapped},\"alreadyPorted\":{alreadyPorted},");
            b.Append($"\"notRendered\":{notRendered},\"unported\":{unported},\"missingShader\":{missingShader},");
            b.Append($"\"fallbackApplied\":{fallbackApplied},\"fieldMaterials\":{fieldMaterials},");
            Dict(b, "swappedByName", swappedByName); b.Append(',');
            Dict(b, "unportedByName", unportedByName); b.Append(',');
            Dict(b, "notRenderedByName", notRenderedByName);
            return b.Append('}').ToString();
        }
        private static void Dict(StringBuilder b, string k, Dictionary<string, int> d)
        {
            b.Append('"').Append(k).Append("\":{"); bool first = true;
            foreach (KeyValuePair<string, int> kv in d)
            {
                if (!first) b.Append(',');
                first = false;
                // Keys are escaped the same way as Esc: backslashes first, then quotes.
                b.Append('"').Append(kv.Key.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\":").Append(kv.Value);
            }
            b.Append('}');
        }
    }
    public static readonly SwapStats Stats = new SwapStats();

    public static void ResetStats()
    {
        // Resets every counter and clears the per-name dictionaries in place; Stats is readonly,
        // so existing references stay valid.
        Stats.materialsSeen = Stats.swapped = Stats.alreadyPorted = Stats.notRendered = 0;
        Stats.unported = Stats.missingShader = Stats.fallbackApplied = Stats.fieldMaterials = 0;
        Stats.swappedByName.Clear(); Stats.unportedByName.Clear(); Stats.notRenderedByName.Clear();
    }
}
}
