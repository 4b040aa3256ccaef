/*
 * Swaps the main texture of scene materials between the original and an HD version read from a
 * texture pack on disk, and adds the pack's normal maps. Configure runs first: it picks a local
 * folder list or a remote source, wires the tier and toggle events, and calls Load, which parses
 * hdpack.txt into shared bundle, normal and swap tables. PushGlobals turns the current tier and
 * toggle state into an on/off decision and, when that changes, SwapAll walks tracked materials
 * plus every renderer's shared materials. Textures are built lazily, HD ones by HdFor from the
 * pack bundle and originals by OrigFor from the base bundle after an MD5 check, and are cached
 * both ways so toggling reuses them. Resolve answers the bundle loader with the HD bundle path,
 * and report events are queued until a listener attaches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MinoNo.Render
{
/// <summary>
/// Pacote de texturas HD: troca sob demanda as texturas dos materiais pelas HD do pacote (lidas direto do
/// arquivo) e volta as originais quando o HD e desligado. Tambem aplica os normal maps do pacote.
/// </summary>
public static class HdPack
{
  /// <summary>
  /// Used when Configure receives the source "cdn"; Configure then appends the platform target
  /// folder to build RemoteBase.
  /// </summary>
  public const string CdnBase = "https://cdn.texturepack.example/res/hd/";

  /// <summary>
  /// One entry per bundle path from "b" lines. The first part that declares a path keeps it, and
  /// later parts do not overwrite it.
  /// </summary>
  static readonly Dictionary<string, BundleEntry> s_Bundles = new Dictionary<string, BundleEntry>(StringComparer.Ordinal);
  /// <summary>
  /// Keyed by texture key (name@WxH). A later "n" line with the same key replaces the earlier
  /// entry.
  /// </summary>
  static readonly Dictionary<string, NormalEntry> s_Normals = new Dictionary<string, NormalEntry>(StringComparer.Ordinal);
  /// <summary>
  /// Swap entries keyed by the HD texture key. The first "x" line for a key wins.
  /// </summary>
  static readonly Dictionary<string, SwapEntry> s_SwapByHd = new Dictionary<string, SwapEntry>(StringComparer.Ordinal);
  /// <summary>
  /// Swap entries keyed by the original texture key. A null value means the key appeared with two
  /// different base MD5s, and Candidate then refuses it with "nome repetido".
  /// </summary>
  static readonly Dictionary<string, SwapEntry> s_SwapByOrig = new Dictionary<string, SwapEntry>(StringComparer.Ordinal);
  /// <summary>
  /// Caches created textures in both directions. Repeated toggles therefore reuse the same objects,
  /// and each texture adds to LiveHd or LiveOrig only once.
  /// </summary>
  static readonly Dictionary<Texture, Texture> s_OrigToHd = new Dictionary<Texture, Texture>();
  static readonly Dictionary<Texture, Texture> s_HdToOrig = new Dictionary<Texture, Texture>();
  // materiais que ja receberam a textura HD
  static readonly List<Material> s_HdMats = new List<Material>();
  /// <summary>
  /// Instance ids that keep s_HdMats free of duplicates. Pruning a destroyed material from the list
  /// does not remove its id here.
  /// </summary>
  static readonly HashSet<int> s_HdMatIds = new HashSet<int>();
  // materiais que perderam o _MH_HD ao voltar para a original: religam a keyword ao voltar para o HD
  static readonly HashSet<int> s_KwMats = new HashSet<int>();
  // bundles do pacote abertos pelo jogo sem o HD valendo
  static readonly HashSet<string> s_LoadedPlain = new HashSet<string>(StringComparer.Ordinal);
  /// <summary>
  /// Listeners for the JSON event lines built by Emit.
  /// </summary>
  static Action<string> s_Report;
  public static event Action<string> Report
  {
    // A new handler first receives every queued line, and then the queue is cleared. Only the
    // first subscriber sees events emitted before anyone listened.
    add { s_Report += value; foreach (string j in s_ReportQueue) { value(j); } s_ReportQueue.Clear(); }
    remove { s_Report -= value; }
  }

  /// <summary>
  /// With no listener, the line is kept only while fewer than 30 are queued. Later lines are
  /// dropped.
  /// </summary>
  internal static void Emit(string json)
  {
    if (s_Report != null) { s_Report(json); return; }
    if (s_ReportQueue.Count < 30) s_ReportQueue.Add(json);
  }

  /// <summary>
  /// Quotes a value for the hand-built JSON. Null becomes an empty string, backslashes become
  /// slashes and double quotes become single quotes, so no escaping is needed. For example, a\"b
  /// becomes "a/'b".
  /// </summary>
  internal static string Q(string v) => "\"" + (v ?? "").Replace("\\", "/").Replace("\"", "'") + "\"";

  /// <summary>
  /// Count of original textures built by OrigFor.
  /// </summary>
  public static int LiveOrig { get; private set; }

  /// <summary>
  /// Highest version among the loaded parts.
  /// </summary>
  public static int Version { get; private set; }
  /// <summary>
  /// Recomputed on every Load as the sum of the declared sizes of all merged bundle and normal
  /// entries.
  /// </summary>
  public static long PackBytes { get; private set; }
  static readonly List<string> s_ReportQueue = new List<string>();

  // ============================================================ configuracao e estado

  static string s_Lot = "";

  /// <summary>Versao do bundle base por nome: o pacote so vale para a versao em que foi feito.</summary>
  public static Func<string, int> BaseVersionOf;

  /// <summary>Acha o arquivo local (e o offset) com o bundle ORIGINAL pelo nome.</summary>
  public static BaseFileFn BaseFileOf;

  /// <summary>
  /// Configure accepts only the first non-empty source, so this stays true for the rest of the
  /// session.
  /// </summary>
  public static bool Configured => s_Source != null;
  static string s_Source;
  static string s_Target;
  static string s_Dir;
  static MonoBehaviour s_Host;
  /// <summary>
  /// Set only by Fail. It blocks every later Load and makes Active false.
  /// </summary>
  static bool s_Disabled;
  /// <summary>
  /// Makes sure OnMaterial is subscribed to ShaderSwap.AfterSwap only once, however many parts
  /// load.
  /// </summary>
  static bool s_Hooked;
  /// <summary>
  /// Last on/off state applied by SwapAll. PushGlobals compares against it so the scene is walked
  /// again only when the wanted state changes.
  /// </summary>
  static bool s_AppliedOn;

  public static string Level { get; private set; } = "";
  public static bool Remote { get; private set; }
  public static string RemoteBase { get; private set; }
  public static string Target => s_Target;
  public static bool Installed { get; private set; }
  /// <summary>
  /// False on the Classic tier even while installed, which zeroes the shader globals and reverts
  /// materials through PushGlobals.
  /// </summary>
  public static bool Active => Installed && !s_Disabled && GraphicsTier.Current != GfxTier.Classic;

  // ============================================================ contrato de exibicao

  /// <summary>HD valendo na tela: pacote ativo + botao ligado.</summary>
  public static bool Serving => Active && HdVisual.On;
  /// <summary>Bundles HD servidos pelo Resolve.</summary>
  public static int BundlesServed { get; private set; }
  /// <summary>Bundles do pacote abertos pelo jogo sem o HD valendo: o HD so vale neles ao reabrir.</summary>
  public static int LoadedPlain => s_LoadedPlain.Count;
  /// <summary>
  /// Set when any part loads with late=true. Nothing shown here clears it, so NeedsReopen stays
  /// true.
  /// </summary>
  public static bool LateMount { get; private set; }
  /// <summary>
  /// True when HD could not reach everything already loaded: a part mounted late, or pack bundles
  /// were opened while HD was not serving.
  /// </summary>
  public static bool NeedsReopen => Installed && (LateMount || s_LoadedPlain.Count > 0);
  /// <summary>Bundles cuja versao viva nao bate com a do pacote: o HD deles e ignorado.</summary>
  public static int BundlesSkipped { get; private set; }
  public static int NormalsApplied { get; private set; }
  public static long NormalBytes { get; private set; }
  /// <summary>
  /// Normals have no separate load step; they are ready as soon as a part is installed, and their
  /// timing is the install time.
  /// </summary>
  public static bool NormalsReady => Installed;
  public static float NormalsSeconds => InstallSeconds;
  /// <summary>
  /// Clamped to 0..2. The setter pushes the shader globals but does not force a swap; SwapAll runs
  /// only if the on/off state changed.
  /// </summary>
  public static float NormalStrength
  {
    get { return s_Strength; }
    set { s_Strength = Mathf.Clamp(value, 0f, 2f); PushGlobals(false); }
  }
  /// <summary>
  /// Clamped to 0..1, and pushed the same way as NormalStrength.
  /// </summary>
  public static float Specular
  {
    get { return s_Spec; }
    set { s_Spec = Mathf.Clamp01(value); PushGlobals(false); }
  }

  /// <summary>Monta uma parte do pacote a partir da pasta com hdpack.txt.</summary>
  public static bool Load(string dir, string level, int version, string part = "base", bool late = false)
  {
    // Refuses loads while disabled, a part name already mounted, and, once installed, any other
    // level. For example, after a "pasta" part, a part for another level returns false.
    if (s_Disabled || LoadedParts.ContainsKey(part) || (Installed && level != Level)) return false;
    float t0 = Time.realtimeSinceStartup;
    // Later paths are built by plain concatenation, so the folder must end in a slash.
    if (!dir.EndsWith("/")) dir += "/";
    string txt;
    try { txt = File.ReadAllText(dir + "hdpack.txt"); }
    catch (Exception ex) { Log("hd", "parte " + part + ": sem hdpack.txt em " + dir + " (" + ex.Message + ")"); return false; }
    // Parse returns false when this file has no "b" line.
    if (!Parse(txt, dir)) { Log("hd", "parte " + part + ": hdpack.txt invalido"); return false; }
    // Checks the non-array HD formats of every swap merged so far, not only this part's. One
    // unsupported format calls Fail and disables the whole pack. Array entries are skipped because
    // their format is a GraphicsFormat, not a TextureFormat.
    var fmts = new HashSet<int>();
    foreach (var s in s_SwapByHd.Values) if (!s.array) fmts.Add(s.hdFmt);
    foreach (int f in fmts)
      if (!SystemInfo.SupportsTextureFormat((TextureFormat)f)) { Fail("GPU sem " + ((TextureFormat)f).ToString()); return false; }
    // The first loaded folder is the fallback for normal map files whose entry has no folder.
    if (s_Dir == null) s_Dir = dir;
    // Full paths feed IsActiveDir. A folder that cannot be resolved is simply not recorded.
    try { s_Dirs.Add(Path.GetFullPath(dir)); } catch (Exception) { }
    LoadedParts[part] = version;
    Level = level;
    Version = Math.Max(Version, version);
    PackBytes = 0;
    foreach (var b in s_Bundles.Values) PackBytes += b.size;
    foreach (var n in s_Normals.Values) PackBytes += n.size;
    bool first = !Installed;
    if (late) LateMount = true;
    Installed = true;
    // Measures only this part's read, parse and checks.
    InstallSeconds = Time.realtimeSinceStartup - t0;
    if (!s_Hooked)
    {
      s_Hooked = true;
      ShaderSwap.AfterSwap += OnMaterial;
    }
    State = GraphicsTier.Current != GfxTier.Classic ? "ativo" : "instalado, inativo no Classico";
    // On the first install, PushGlobals(true) forces a SwapAll with the wanted state. For later
    // parts, a swap runs only when HD is already in effect, so the new entries take hold at once.
    if (first) s_AppliedOn = false;
    HdVisual.Enable();
    if (first) PushGlobals(true);
    else if (Active && HdVisual.Effective) SwapAll(true); // liga: troca tudo com textura HD agora
    Log("hd", string.Format(CultureInfo.InvariantCulture, "pacote HD {0}, parte {1} ({2} v{3}) pronta em {4:0.00} s; ao todo {5} bundles, {6} normal maps, {7} trocas, {8:0.0} MB, partes {9}",
      s_Lot, part, level, version, InstallSeconds, s_Bundles.Count, s_Normals.Count, s_SwapByHd.Count, PackBytes / 1048576.0, LoadedParts.Count));
    // dirOk tells whether this folder has a Bundles subfolder, where "b" entries point.
    Emit("{\"ev\":\"mount\",\"part\":" + Q(part) + ",\"level\":" + Q(level) + ",\"ver\":" + version
      + ",\"late\":" + (late ? 1 : 0) + ",\"bundles\":" + s_Bundles.Count + ",\"normals\":" + s_Normals.Count
      + ",\"swaps\":" + s_SwapByHd.Count + ",\"parts\":" + LoadedParts.Count
      + ",\"dirOk\":" + (Directory.Exists(dir + "Bundles") ? 1 : 0) + ",\"tier\":" + Q(GraphicsTier.Name(GraphicsTier.Current))
      + ",\"on\":" + (HdVisual.On ? 1 : 0) + "}");
    return true;
  }

  /// <summary>
  /// When HD is not wanted, both globals drop to zero, which the shaders receive as no normal
  /// strength and no specular. Materials are walked only if installed, and then only if forced or
  /// the wanted state differs from the last applied one.
  /// </summary>
  static void PushGlobals(bool force)
  {
    bool want = Active && HdVisual.Effective;
    Shader.SetGlobalFloat(StrengthId, want ? s_Strength : 0f);
    Shader.SetGlobalFloat(SpecularId, want ? s_Spec : 0f);
    if (Installed && (force || want != s_AppliedOn)) SwapAll(want);
  }

  /// <summary>
  /// Works in two passes. First it processes tracked materials, then every renderer's shared
  /// materials in loaded scenes, inactive ones included. The seen set stops a material shared by
  /// several renderers from being counted twice. Rejection statistics start fresh on each call.
  /// </summary>
  static void SwapAll(bool on)
  {
    s_AppliedOn = on;
    var seen = new HashSet<int>();
    int hd = 0, orig = 0;
    s_Rejected.Clear();
    s_RejectedSamples.Clear();
    RejectedTotal = 0;
    // Iterates backward so RemoveAt on destroyed materials does not skip entries.
    for (int i = s_HdMats.Count - 1; i >= 0; i--)
    {
      var m = s_HdMats[i];
      if (m == null) { s_HdMats.RemoveAt(i); continue; }
      if (!seen.Add(m.GetInstanceID())) continue;
      if (SwapMaterial(m, on)) hd++;
      else orig++;
    }
    var mats = new List<Material>();
    foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
    {
      r.GetSharedMaterials(mats);
      foreach (var m in mats)
      {
        if (m == null || !seen.Add(m.GetInstanceID())) continue;
        if (!m.HasProperty(MainTexId)) continue;
        var t = m.GetTexture(MainTexId);
        if (t == null) continue;
        // The texture is neither recognized HD nor a known original. When turning off, there is
        // nothing to restore. When turning on, Candidate decides. A refusal with no reason (no
        // entry, or skipped) is silent; one with a reason is counted per reason, and up to 4
        // samples are kept for the event.
        if (!IsHd(t) && !s_OrigToHd.ContainsKey(t))
        {
          if (!on) continue;
          string why;
          if (Candidate(t, out why) == null)
          {
            if (why == null) continue;
            int c; s_Rejected.TryGetValue(why, out c); s_Rejected[why] = c + 1; RejectedTotal++;
            var t2d = t as Texture2D;
            if (s_RejectedSamples.Count < 4)
              s_RejectedSamples.Add(why + ":" + KeyOf(t) + ":" + (t2d != null ? t2d.format.ToString() : t.GetType().Name));
            continue;
          }
        }
        // Materials that get past the checks are tracked, so later toggles reach them even when
        // they are not rendered.
        if (s_HdMatIds.Add(m.GetInstanceID())) s_HdMats.Add(m);
        if (SwapMaterial(m, on)) hd++;
        else orig++;
      }
    }
    // These totals describe this pass only.
    NowHd = hd; NowOrig = orig;
    var rej = new StringBuilder(); foreach (var kv in s_Rejected) rej.Append(rej.Length > 0 ? "," : "").Append(Q(kv.Key)).Append(':').Append(kv.Value);
    var rex = new StringBuilder(); foreach (var s in s_RejectedSamples) rex.Append(rex.Length > 0 ? "," : "").Append(Q(s));
    Emit("{\"ev\":\"swap\",\"on\":" + (on ? 1 : 0) + ",\"matHd\":" + hd + ",\"matOrig\":" + orig
      + ",\"texHd\":" + s_SeenTex.Count + ",\"liveHd\":" + LiveHd + ",\"liveOrig\":" + LiveOrig
      + ",\"plain\":" + s_LoadedPlain.Count + ",\"late\":" + (LateMount ? 1 : 0) + ",\"served\":" + BundlesServed
      + ",\"rej\":{" + rej + "},\"rejEx\":[" + rex + "],\"scene\":" + Q(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name) + "}");
    Log("hd", "HD " + (on ? "ligado" : "desligado") + ": " + hd + " materiais com textura HD, " + orig + " com a original ("
      + LiveHd + " HD e " + LiveOrig + " originais lidas dos bundles ate agora)");
  }

  /// <summary>
  /// Returns true when the material ends up showing an HD texture. Turning on installs HdFor's
  /// texture if needed, then restores the _MH_HD keyword for materials that lost it when reverting,
  /// or else applies a normal map. Turning off puts back OrigFor's texture and removes the keyword,
  /// remembering the id.
  /// </summary>
  static bool SwapMaterial(Material m, bool on)
  {
    var cur = m.GetTexture(MainTexId);
    if (cur == null) return false;
    int id = m.GetInstanceID();
    if (on)
    {
      if (!IsHd(cur))
      {
        var hd = HdFor(cur);
        if (hd == null) return false;
        m.SetTexture(MainTexId, hd);
        cur = hd;
      }
      if (s_KwMats.Remove(id)) m.EnableKeyword("_MH_HD");
      else ApplyNormal(m, cur);
      return true;
    }
    if (!IsHd(cur)) return false;
    var o = OrigFor(cur);
    // The original could not be built, so the HD texture stays and the material still counts as
    // HD.
    if (o == null) return true;
    m.SetTexture(MainTexId, o);
    if (m.IsKeywordEnabled("_MH_HD")) { m.DisableKeyword("_MH_HD"); s_KwMats.Add(id); }
    return false;
  }

  /// <summary>
  /// For example, a texture named rock of 512 by 512 gives rock@512x512, the same key form used in
  /// hdpack.txt lines.
  /// </summary>
  static string KeyOf(Texture t) => t.name + "@" + t.width + "x" + t.height;

  // ============================================================ swap: HD <-> original (sob demanda)

  static SwapEntry Candidate(Texture t) { string why; return Candidate(t, out why); }

  /// <summary>
  /// Checks, in order: the skip rules, an existing entry, not ambiguous, not failed before, then
  /// shape. An array must be a Texture2DArray from a bundle under sceneres/&lt;active scene&gt;/
  /// with matching depth and mip count. A 2D texture must match the base format and mip count. Last
  /// comes the base bundle version.
  /// </summary>
  static SwapEntry Candidate(Texture t, out string why)
  {
    why = null;
    if (SkipKey(KeyOf(t))) return null;
    SwapEntry e;
    if (!s_SwapByOrig.TryGetValue(KeyOf(t), out e)) return null;
    if (e == null) { why = "nome repetido"; return null; }
    if (e.failed) { why = "falhou antes"; return null; }
    var t2d = t as Texture2D;
    if (e.array || t2d == null)
    {
      var arr = t as Texture2DArray;
      string scene = SceneManager.GetActiveScene().name;
      if (!e.array || arr == null) { why = "tipo"; return null; }
      if (!e.bundle.StartsWith("sceneres/" + scene + "/", StringComparison.Ordinal)) { why = "array de outra cena"; return null; }
      if (arr.depth != e.depth || arr.mipmapCount != e.baseMips) { why = "array diferente"; return null; }
    }
    else
    {
      if ((int)t2d.format != e.baseFmt) { why = "formato " + t2d.format; return null; }
      if (t2d.mipmapCount != e.baseMips) { why = "mips"; return null; }
    }
    BundleEntry be;
    // The version check runs only when the bundle entry exists and BaseVersionOf is set, and -1 on
    // either side skips it.
    if (s_Bundles.TryGetValue(e.bundle, out be) && BaseVersionOf != null)
    {
      int live = BaseVersionOf(e.bundle);
      if (live >= 0 && be.baseVersion >= 0 && live != be.baseVersion) { why = "release mudou o bundle"; return null; }
    }
    return e;
  }

  /// <summary>
  /// Returns the cached HD texture when there is one. Otherwise it reads hdLen bytes at hdOff from
  /// the pack bundle file and builds the texture with the HD size, format and mips. A read or
  /// create failure marks the entry failed, so Candidate refuses it from then on.
  /// </summary>
  static Texture HdFor(Texture orig)
  {
    Texture existing;
    if (s_OrigToHd.TryGetValue(orig, out existing) && existing != null) return existing;
    var e = Candidate(orig);
    if (e == null) return null;
    BundleEntry be;
    if (!s_Bundles.TryGetValue(e.bundle, out be) || be.file == null) return null;
    byte[] data = null;
    try { data = HdBundleReader.ReadRange(be.file, 0, e.hdOff, e.hdLen); }
    catch (Exception ex) { Log("hd", "HD de " + e.hdKey + " nao leu: " + ex.Message); }
    if (data == null) { e.failed = true; return null; }
    // An array takes its name from hdKey with the @WxH suffix cut off. A 2D texture keeps the
    // original's name.
    existing = Create(e.array ? e.hdKey.Substring(0, e.hdKey.LastIndexOf('@')) : orig.name, e.array, e.hdW, e.hdH, e.depth, e.hdMips, e.hdFmt, data, orig);
    if (existing == null) { e.failed = true; return null; }
    int hdScale;
    s_TexScale.TryGetValue(e.hdKey, out hdScale);
    // Registering the texture here makes IsHd recognize it. A key with no "t" line gives scale 0,
    // stored as 1.
    s_SeenTex[existing] = Mathf.Max(1, hdScale);
    existing.mipMapBias = MipBiasOn;
    s_OrigToHd[orig] = existing;
    s_HdToOrig[existing] = orig;
    LiveHd++;
    return existing;
  }

  // original de uma textura HD: lida do bundle ORIGINAL, md5 conferido antes de criar a textura
  static Texture OrigFor(Texture hdTex)
  {
    Texture existing;
    if (s_HdToOrig.TryGetValue(hdTex, out existing) && existing != null) return existing;
    SwapEntry e;
    if (!s_SwapByHd.TryGetValue(KeyOf(hdTex), out e) || e.failed || BaseFileOf == null) return null;
    try
    {
      string file; long offset;
      if (!BaseFileOf(e.bundle, out file, out offset)) throw new Exception("bundle original nao achado");
      var data = HdBundleReader.ReadRange(file, offset, e.baseOff, e.baseLen);
      if (data == null) throw new Exception("trecho fora do bundle");
      if (Md5(data) != e.baseMd5) throw new Exception("md5 diferente (release trocou o bundle)");
      existing = Create(e.origKey.Substring(0, e.origKey.LastIndexOf('@')), e.array, e.baseW, e.baseH, e.depth, e.baseMips, e.baseFmt, data, hdTex);
    }
    catch (Exception ex) { e.failed = true; Log("hd", "original de " + e.hdKey + " nao carregou: " + ex.Message); return null; }
    if (existing == null) { e.failed = true; return null; }
    s_HdToOrig[hdTex] = existing;
    s_OrigToHd[existing] = hdTex;
    LiveOrig++;
    return existing;
  }

  /// <summary>
  /// Builds a GPU texture from raw bytes. For arrays, fmt is a GraphicsFormat, and each layer takes
  /// raw.Length/depth bytes with its mip levels back to back. For example, depth 4 and 4000 bytes
  /// give 1000 bytes per layer. For 2D, fmt is a TextureFormat and the whole buffer is loaded.
  /// Apply(false, true) uploads without recomputing mips and drops the CPU copy. Sampler settings
  /// come from like, so the swap does not change wrapping or filtering.
  /// </summary>
  static Texture Create(string name, bool array, int w, int h, int depth, int mips, int fmt, byte[] raw, Texture like)
  {
    try
    {
      Texture tex;
      if (array)
      {
        var gf = (UnityEngine.Experimental.Rendering.GraphicsFormat)fmt;
        var flags = mips > 1 ? UnityEngine.Experimental.Rendering.TextureCreationFlags.MipChain : UnityEngine.Experimental.Rendering.TextureCreationFlags.None;
        var arr = new Texture2DArray(w, h, depth, gf, flags, mips) { name = name };
        int slice = raw.Length / Math.Max(1, depth);
        for (int z = 0; z < depth; z++)
        {
          int off = z * slice;
          for (int m = 0; m < mips; m++)
          {
            arr.SetPixelData(raw, m, z, off);
            off += (int)UnityEngine.Experimental.Rendering.GraphicsFormatUtility.ComputeMipmapSize(Math.Max(1, w >> m), Math.Max(1, h >> m), gf);
          }
        }
        arr.Apply(false, true);
        tex = arr;
      }
      else
      {
        var t2 = new Texture2D(w, h, (TextureFormat)fmt, mips, false) { name = name };
        t2.LoadRawTextureData(raw);
        t2.Apply(false, true);
        tex = t2;
      }
      if (like != null)
      {
        tex.wrapModeU = like.wrapModeU;
        tex.wrapModeV = like.wrapModeV;
        tex.filterMode = like.filterMode;
        tex.anisoLevel = like.anisoLevel;
      }
      return tex;
    }
    catch (Exception ex)
    {
      Log("hd", "textura " + name + " (" + w + "x" + h + ", formato " + fmt + ") nao criou: " + ex.Message);
      return null;
    }
  }

  /// <summary>
  /// Disables the pack for the rest of the session, since nothing here resets s_Disabled.
  /// </summary>
  static void Fail(string why)
  {
    s_Disabled = true;
    State = "falhou: " + why;
    Log("hd", "pacote HD desligado: " + why + " (o jogo segue com as texturas originais)");
  }

  // ============================================================ parser do hdpack.txt

  static bool Parse(string text, string dir)
  {
    int bundleLines = 0;
    var inv = CultureInfo.InvariantCulture;
    foreach (var raw in text.Split('\n'))
    {
      var line = raw.Trim();
      if (line.Length == 0) continue;
      if (line[0] == '#')
      {
        int p = line.IndexOf("lote ", StringComparison.Ordinal);
        // Only the first lot found across all parts is kept.
        if (p >= 0 && s_Lot.Length == 0) s_Lot = line.Substring(p + 5).Split(' ')[0];
        continue;
      }
      var f = line.Split('|');
      try
      {
        if (f[0] == "b" && f.Length >= 6)
        {
          // The file path uses this part's folder, so each bundle is read from the part that
          // declared it first.
          if (!s_Bundles.ContainsKey(f[1]))
            s_Bundles[f[1]] = new BundleEntry { path = f[1], file = dir + "Bundles/" + f[1], md5 = f[4],
              size = long.Parse(f[5], inv), baseVersion = f.Length > 6 ? int.Parse(f[6], inv) : -1 };
          // Counts duplicate bundle lines too, so a file made only of known bundles still counts
          // as valid.
          bundleLines++;
        }
        else if (f[0] == "t" && f.Length >= 3)
        {
          s_TexScale[f[1]] = int.Parse(f[2], inv);
        }
        else if (f[0] == "n" && f.Length >= 11)
        {
          s_Normals[f[1]] = new NormalEntry { key = f[1], file = f[2], dir = dir, array = f[3] == "array",
            w = int.Parse(f[4], inv), h = int.Parse(f[5], inv), depth = int.Parse(f[6], inv), mips = int.Parse(f[7], inv),
            fmt = int.Parse(f[8], inv), strength = float.Parse(f[9], inv), size = long.Parse(f[10], inv) };
        }
        else if (f[0] == "x" && f.Length >= 19)
        {
          var s = new SwapEntry
          {
            hdKey = f[1], origKey = f[2], bundle = f[3], array = f[4] == "array", depth = int.Parse(f[5], inv),
            hdOff = long.Parse(f[6], inv), hdLen = int.Parse(f[7], inv), hdFmt = int.Parse(f[8], inv),
            hdW = int.Parse(f[9], inv), hdH = int.Parse(f[10], inv), hdMips = int.Parse(f[11], inv),
            baseOff = long.Parse(f[12], inv), baseLen = int.Parse(f[13], inv), baseFmt = int.Parse(f[14], inv),
            baseW = int.Parse(f[15], inv), baseH = int.Parse(f[16], inv), baseMips = int.Parse(f[17], inv), baseMd5 = f[18]
          };
          if (!s_SwapByHd.ContainsKey(s.hdKey)) s_SwapByHd[s.hdKey] = s;
          // The first line for an origKey is stored. A later one with a different base MD5 makes
          // the key ambiguous, and once null it stays null. A later one with the same MD5 keeps
          // the first entry.
          SwapEntry dup;
          if (s_SwapByOrig.TryGetValue(s.origKey, out dup))
          {
            if (dup != null && dup.baseMd5 != s.baseMd5) s_SwapByOrig[s.origKey] = null; // conteudo diferente: nunca troca
          }
          else s_SwapByOrig[s.origKey] = s;
        }
      }
      catch (Exception ex) { Log("hd", "linha ignorada do hdpack.txt (" + ex.Message + "): " + line); }
    }
    return bundleLines > 0;
  }

  /// <summary>
  /// Lowercase hex of 32 characters, the form compared with baseMd5 in OrigFor.
  /// </summary>
  internal static string Md5(byte[] data)
  {
    using (var md5 = MD5.Create())
    {
      var h = md5.ComputeHash(data);
      var sb = new StringBuilder(32);
      foreach (var b in h) sb.Append(b.ToString("x2"));
      return sb.ToString();
    }
  }

  // ============================================================ Resolve (chamado pelo shim)

  /// <summary>Arquivo do bundle HD para o jogo abrir no lugar do original, ou null para seguir com o original.</summary>
  public static string Resolve(string path)
  {
    if (path == null) return null;
    // HD fora de servico: o bundle fica por conta do original
    if (!Serving)
    {
      if (Installed && s_Bundles.ContainsKey(path)) s_LoadedPlain.Add(path);
      return null;
    }
    BundleEntry be;
    if (!s_Bundles.TryGetValue(path, out be) || be.file == null) return null;
    int liveVer = BaseVersionOf != null ? BaseVersionOf(path) : -1;
    if (liveVer >= 0 && be.baseVersion >= 0 && liveVer != be.baseVersion)
    {
      BundlesSkipped++;
      if (BundlesSkipped <= 20) Log("hd", "HD ignorado (release com outra versao do bundle " + path + ": " + liveVer + " x base " + be.baseVersion + ")");
      return null;
    }
    BundlesServed++;
    if (BundlesServed <= 40) Log("hd", "bundle HD: " + path);
    return be.file;
  }

  /// <summary>Chamado depois que o ShaderSwap monta o shader de um material.</summary>
  public static void OnMaterial(Material m)
  {
    if (!Active || m == null || !m.HasProperty(MainTexId)) return;
    var t = m.GetTexture(MainTexId);
    if (t == null) return;
    if (!IsHd(t)) return;
    if (s_HdMatIds.Add(m.GetInstanceID())) s_HdMats.Add(m);
    if (!s_AppliedOn) { SwapMaterial(m, false); return; }
    ApplyNormal(m, t);
  }

  /// <summary>
  /// A texture is HD if it was seen before, or if its key has a "t" line, is not skipped, and, for
  /// a Texture2D with a swap entry, matches the HD format and mip count. A positive answer is
  /// cached with its scale, and MipBiasOn is applied.
  /// </summary>
  static bool IsHd(Texture t)
  {
    if (s_SeenTex.ContainsKey(t)) return true;
    string key = KeyOf(t);
    if (SkipKey(key)) return false;
    int scale;
    if (!s_TexScale.TryGetValue(key, out scale)) return false;
    SwapEntry e;
    var t2d = t as Texture2D;
    if (t2d != null && s_SwapByHd.TryGetValue(key, out e))
    {
      if ((int)t2d.format != e.hdFmt || t2d.mipmapCount != e.hdMips) return false;
    }
    s_SeenTex[t] = scale;
    t.mipMapBias = MipBiasOn;
    return true;
  }

  // ============================================================ texturas fora do HD

  public static void SetSkipList(string text)
  {
    s_SkipKeys.Clear();
    if (string.IsNullOrEmpty(text)) return;
    foreach (var line in text.Split('\n'))
    {
      var f = line.Trim().Split('|');
      if (f.Length >= 2 && f[0] == "t" && f[1].Length > 0) s_SkipKeys.Add(f[1]);
    }
    Log("hd", "texturas fora do HD (pecas novas): " + s_SkipKeys.Count);
  }

  public static int SkipCount => s_SkipKeys.Count;

  /// <summary>
  /// Skips textures owned by CharPack (without logging), keys on the list, and keys whose base
  /// bundle's live version differs from the pack's. Each skipped key is logged the first time only.
  /// </summary>
  static bool SkipKey(string key)
  {
    if (key == null) return false;
    if (CharPack.OwnsTexture(key)) return true;
    string why = null;
    if (s_SkipKeys.Contains(key)) why = "lista";
    else
    {
      SwapEntry e;
      BundleEntry be;
      if (BaseVersionOf != null && s_SwapByHd.TryGetValue(key, out e) && e != null && s_Bundles.TryGetValue(e.bundle, out be) && be.baseVersion >= 0)
      {
        int live = BaseVersionOf(e.bundle);
        if (live >= 0 && live != be.baseVersion) why = "release " + live;
      }
    }
    if (why == null) return false;
    if (s_SkipSeen.Add(key)) Log("hd", "textura fora do HD (" + why + "): " + key);
    return true;
  }

  // ============================================================ normal maps

  static void ApplyNormal(Material m, Texture main)
  {
    bool isArray = m.HasProperty(NormalArrId);
    if (!isArray && !m.HasProperty(NormalMapId)) return;
    NormalEntry n;
    if (!s_Normals.TryGetValue(KeyOf(main), out n) || n.array != isArray) return;
    var tex = LoadNormal(n);
    if (tex == null) return;
    m.SetTexture(isArray ? NormalArrId : NormalMapId, tex);
    m.EnableKeyword("_MH_HD");
    NormalsApplied++;
    if (NormalsApplied <= 40) Log("hd", "normal map " + n.key + " no material " + m.name + " (" + m.shader.name + ")");
  }

  // arquivo: "MHN1", tipo (1 = array), largura, altura, camadas, mips e formato (int32 cada), depois os niveis crus
  static Texture LoadNormal(NormalEntry n)
  {
    if (n.tex != null || n.failed) return n.tex;
    try
    {
      byte[] data = File.ReadAllBytes((n.dir ?? s_Dir) + n.file);
      if (data.Length < 28 || data[0] != 'M' || data[1] != 'H' || data[2] != 'N' || data[3] != '1') throw new Exception("cabecalho");
      int kind = BitConverter.ToInt32(data, 4);
      int w = BitConverter.ToInt32(data, 8);
      int h = BitConverter.ToInt32(data, 12);
      int depth = BitConverter.ToInt32(data, 16);
      int mips = BitConverter.ToInt32(data, 20);
      var fmt = (TextureFormat)BitConverter.ToInt32(data, 24);
      if (!SystemInfo.SupportsTextureFormat(fmt)) throw new Exception("GPU sem " + fmt);
      int slice = 0;
      for (int i = 0; i < mips; i++) slice += LevelBytes(fmt, Math.Max(1, w >> i), Math.Max(1, h >> i));
      if (data.Length != 28 + slice * depth) throw new Exception("tamanho " + data.Length + " x " + (28 + slice * depth));
      Texture tex;
      if (kind == 1)
      {
        var arr = new Texture2DArray(w, h, depth, fmt, mips, true)
        { name = "HD_N_" + n.key, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
        int off = 28;
        for (int z = 0; z < depth; z++)
        {
          for (int i = 0; i < mips; i++)
          {
            int len = LevelBytes(fmt, Math.Max(1, w >> i), Math.Max(1, h >> i));
            arr.SetPixelData(data, i, z, off);
            off += len;
          }
        }
        arr.Apply(false, true);
        tex = arr;
      }
      else
      {
        var t2 = new Texture2D(w, h, fmt, mips, true)
        { name = "HD_N_" + n.key, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
        var raw = new byte[slice];
        Buffer.BlockCopy(data, 28, raw, 0, slice);
        t2.LoadRawTextureData(raw);
        t2.Apply(false, true);
        tex = t2;
      }
      n.tex = tex;
      // Counts pixel payload only, without the header.
      NormalBytes += (long)slice * depth;
      return tex;
    }
    catch (Exception ex)
    {
      n.failed = true;
      Log("hd", "normal map " + n.key + " nao carregou: " + ex.Message);
      return null;
    }
  }

  /// <summary>
  /// Size of one block-compressed level: ceil(w/block) times ceil(h/block) times bytes per block.
  /// ASTC blocks take 16 bytes, DXT1 takes 8 per 4x4 block, and any other format is treated as 16
  /// per 4x4 block. For example, ASTC_6x6 at 100x100 gives 17*17*16=4624.
  /// </summary>
  static int LevelBytes(TextureFormat f, int w, int h)
  {
    switch (f)
    {
      case TextureFormat.ASTC_4x4: return (w + 3) / 4 * ((h + 3) / 4) * 16;
      case TextureFormat.ASTC_5x5: return (w + 4) / 5 * ((h + 4) / 5) * 16;
      case TextureFormat.ASTC_6x6: return (w + 5) / 6 * ((h + 5) / 6) * 16;
      case TextureFormat.ASTC_8x8: return (w + 7) / 8 * ((h + 7) / 8) * 16;
      case TextureFormat.DXT1: return (w + 3) / 4 * ((h + 3) / 4) * 8;
      default: return (w + 3) / 4 * ((h + 3) / 4) * 16;
    }
  }

  // ============================================================ relatorio e overlay

  static string ReportJson()
  {
    var inv = CultureInfo.InvariantCulture;
    return ",\"hd\":\"" + State + "\",\"hdLevel\":\"" + Level + "\",\"hdVer\":" + Version + ",\"hdOn\":" + (HdVisual.Effective ? 1 : 0)
      + ",\"hdTex\":" + TexturesSeen + ",\"renderScaleGame\":" + HdVisual.GameRenderScale.ToString("0.00", inv)
      + ",\"hdLot\":\"" + s_Lot + "\",\"hdBundles\":" + BundlesServed + ",\"hdSkipped\":" + BundlesSkipped
      + ",\"hdNormals\":" + NormalsApplied + ",\"hdNormalMB\":" + (NormalBytes / 1048576.0).ToString("0.0", inv)
      + ",\"hdInstallS\":" + InstallSeconds.ToString("0.00", inv) + ",\"hdSharpen\":" + (HdVisual.SharpenActive ? 1 : 0)
      + ",\"hdNowHd\":" + NowHd + ",\"hdNowOrig\":" + NowOrig + ",\"hdLiveHd\":" + LiveHd + ",\"hdLiveOrig\":" + LiveOrig
      + HdDownload.ReportJson();
  }

  /// <summary>
  /// Builds the multi-line HUD text, including the rejection counts from the last SwapAll and
  /// whether a reopen is needed.
  /// </summary>
  static string OverlayLine()
  {
    var parts = new StringBuilder();
    foreach (var kv in LoadedParts) parts.Append(parts.Length > 0 ? " " : "").Append(kv.Key).Append(':').Append(kv.Value);
    var rej = new StringBuilder();
    foreach (var kv in s_Rejected) rej.Append(rej.Length > 0 ? ", " : "").Append(kv.Key).Append(' ').Append(kv.Value);
    var inv = CultureInfo.InvariantCulture;
    return "HD baixadas: " + (Remote ? HdDownload.InstalledCount + " [" + HdDownload.InstalledParts + "]" : "pasta")
      + " · montadas: " + LoadedParts.Count + " [" + parts + "]\ntexturas HD ativas: " + s_SeenTex.Count
      + " · materiais HD/original: " + NowHd + "/" + NowOrig + " · recusadas na troca: " + RejectedTotal
      + (rej.Length > 0 ? " (" + rej + ")" : "")
      + "\nbundles do jogo abertos sem HD: " + s_LoadedPlain.Count
      + (LateMount ? " · montado depois do jogo carregar" : "")
      + (NeedsReopen ? " -> REABRA o jogo para o HD em tudo" : "")
      + "\nHD " + (Level.Length > 0 ? Level + " v" + Version : s_Lot) + ": " + State
      + " · botão " + (HdVisual.On ? "LIGADO" : "DESLIGADO") + (HdVisual.Effective ? " (valendo)" : " (sem efeito)")
      + "\nagora: " + NowHd + " materiais com textura HD, " + NowOrig + " com a original · trocas na hora: "
      + LiveHd + " HD, " + LiveOrig + " originais"
      + "\nbundles HD carregados " + BundlesServed + (BundlesSkipped > 0 ? " (+" + BundlesSkipped + " ignorados)" : "")
      + " · texturas HD " + TexturesSeen + " · " + NormalsApplied + " normais (" + (NormalBytes / 1048576.0).ToString("0.0", inv) + " MB)"
      + "\nescala " + GraphicsTier.RenderScale.ToString("0.00", inv) + " (jogo " + HdVisual.GameRenderScale.ToString("0.00", inv) + ")"
      + " · nitidez " + (HdVisual.SharpenActive ? "sim" : "não")
      + " · relevo " + s_Strength.ToString("0.0", inv) + " · brilho " + s_Spec.ToString("0.0", inv)
      + HdDownload.OverlayLine();
  }

  /// <summary>
  /// Can be replaced to send logs elsewhere. Every message passes through here.
  /// </summary>
  public static Action<string, string> Log = (tag, msg) => UnityEngine.Debug.Log("[" + tag + "] " + msg);

  /// <summary>
  /// One per bundle path; file points into the Bundles folder of the part that declared it.
  /// </summary>
  sealed class BundleEntry
  {
    public string path, file, md5;
    public long size;
    public int baseVersion = -1;  // versao do bundle no pacote que gerou o HD (-1 = nao testa)
  }

  /// <summary>
  /// tex and failed cache LoadNormal's result. dir is the folder of the part that declared the
  /// entry.
  /// </summary>
  sealed class NormalEntry
  {
    public string key, file, dir;
    public bool array;
    public int w, h, depth, mips, fmt;
    public long size;
    public Texture tex;
    public bool failed;
    public float strength = 1f;
  }

  /// <summary>
  /// Holds two byte ranges: the HD texture inside the pack bundle, and the original inside the base
  /// bundle, checked with baseMd5. failed is set by any load failure and makes Candidate refuse the
  /// entry.
  /// </summary>
  sealed class SwapEntry
  {
    public string hdKey, origKey, bundle, baseMd5;
    public bool array;
    public int depth;
    public long hdOff;
    public int hdLen, hdFmt, hdW, hdH, hdMips;
    public long baseOff;
    public int baseLen, baseFmt, baseW, baseH, baseMips;
    public bool failed;
  }

  /// <summary>
  /// Returns false when the base bundle is not found, and OrigFor then gives up on that entry.
  /// </summary>
  public delegate bool BaseFileFn(string bundle, out string file, out long offset);

  static readonly int StrengthId = Shader.PropertyToID("_MhHdNormalStrength");
  static readonly int SpecularId = Shader.PropertyToID("_MhHdSpecular");
  /// <summary>
  /// Defaults taken before any clamp; both lie inside the setters' ranges.
  /// </summary>
  static float s_Strength = 1.9f;
  static float s_Spec = 1.0f;
  static readonly Dictionary<string, int> s_TexScale = new Dictionary<string, int>(StringComparer.Ordinal);
  /// <summary>
  /// Textures recognized or created as HD, mapped to their scale. Its count is TexturesSeen.
  /// </summary>
  static readonly Dictionary<Texture, int> s_SeenTex = new Dictionary<Texture, int>();
  static readonly int NormalMapId = Shader.PropertyToID("_MhNormalMap");
  static readonly int NormalArrId = Shader.PropertyToID("_MhNormalArr");
  /// <summary>
  /// Applied to every HD texture when first recognized or created. A negative bias makes sampling
  /// pick finer mip levels.
  /// </summary>
  public static float MipBiasOn = -0.3f;
  /// <summary>
  /// Stays -1 until the first part loads.
  /// </summary>
  public static float InstallSeconds { get; private set; } = -1f;
  static readonly int MainTexId = Shader.PropertyToID("_MainTex");

  /// <summary>Estado textual para o HUD (desligado, ativo, falhou: motivo).</summary>
  public static string State { get; private set; } = "desligado";
  static readonly HashSet<string> s_Dirs = new HashSet<string>(StringComparer.Ordinal);
  public static int NowHd { get; private set; }
  public static int NowOrig { get; private set; }
  public static int LiveHd { get; private set; }
  static readonly Dictionary<string, int> s_Rejected = new Dictionary<string, int>(StringComparer.Ordinal);
  static readonly List<string> s_RejectedSamples = new List<string>();
  public static int RejectedTotal { get; private set; }
  /// <summary>
  /// Part name mapped to its version. Load refuses names already present.
  /// </summary>
  public static readonly Dictionary<string, int> LoadedParts = new Dictionary<string, int>(StringComparer.Ordinal);
  static readonly HashSet<string> s_SkipKeys = new HashSet<string>(StringComparer.Ordinal);
  static readonly HashSet<string> s_SkipSeen = new HashSet<string>(StringComparer.Ordinal);
  public static int TexturesSeen => s_SeenTex.Count;
  public static string ActiveDir => s_Dir;
  /// <summary>
  /// Normalizes to a trailing slash and a full path, as Load does. A path that cannot be resolved
  /// gives false.
  /// </summary>
  public static bool IsActiveDir(string dir)
  {
    try { return s_Dirs.Contains(Path.GetFullPath(dir.EndsWith("/") ? dir : dir + "/")); }
    catch (Exception) { return false; }
  }

  // plataforma -> pasta do pacote
  public static string DefaultTarget()
  {
    if (Application.platform == RuntimePlatform.Android) return "android";
    if (Application.platform == RuntimePlatform.IPhonePlayer) return "ios";
    return "win64";
  }

  /// <summary>
  /// Runs once per session. "cdn" expands to CdnBase, and a slash is added unless the source is a
  /// ';' list. The globals are zeroed before anything loads. A remote source hands off to
  /// HdDownload. Local folders load as parts "base", "parte2", "parte3" and so on, all at level
  /// "pasta" and version 0.
  /// </summary>
  public static void Configure(MonoBehaviour host, string source, string target = null)
  {
    if (string.IsNullOrEmpty(source) || s_Source != null) return;
    s_Host = host;
    s_Target = string.IsNullOrEmpty(target) ? DefaultTarget() : target;
    if (source == "cdn") source = CdnBase;
    if (!source.EndsWith("/") && !source.Contains(";")) source += "/";
    s_Source = source;
    Shader.SetGlobalFloat(StrengthId, 0f);
    Shader.SetGlobalFloat(SpecularId, 0f);
    HdVisual.Changed += _ => PushGlobals(false);
    GraphicsTier.Changed += OnTierChanged;
    GraphicsTier.ReportExtra += ReportJson;
    GraphicsTier.OverlayExtra += OverlayLine;
    Remote = source.Contains("://");
    if (Remote)
    {
      RemoteBase = source + s_Target + "/";
      Log("hd", "pacote HD por download: " + RemoteBase + "; nivel atual " + GraphicsTier.Name(GraphicsTier.Current));
      HdDownload.Init(host);
      return;
    }
    Log("hd", "pacote HD da pasta " + source + ", alvo " + s_Target);
    int n = 0;
    foreach (string dir in source.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
      Load(dir, "pasta", 0, n++ == 0 ? "base" : "parte" + n);
  }

  /// <summary>
  /// On Classic, State changes only if a pack is installed. On other tiers it returns to "ativo"
  /// unless failed. PushGlobals then reverts or reapplies materials as needed.
  /// </summary>
  static void OnTierChanged(GfxTier t)
  {
    if (t == GfxTier.Classic) State = Installed ? "instalado, inativo no Classico" : State;
    else if (Installed && !s_Disabled) State = "ativo";
    PushGlobals(false);
  }
}
}
