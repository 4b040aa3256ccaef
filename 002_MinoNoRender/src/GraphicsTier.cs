/*
 * Chooses one of three graphics tiers for a URP game, applies it, and keeps the choice across runs
 * in PlayerPrefs. Startup picks the first tier from a forced value, the saved value, a configured
 * default or Classic. It falls back to Classic when the guard key shows that the previous
 * non-Classic run did not reach 300 frames. Set records the tier, then Apply changes the URP
 * asset, texture filtering, LOD bias and a global post-processing Volume on a persistent host
 * object, and hooks rendering so cameras get the needed features switched on. Classic undoes all
 * of this from values captured before the first non-Classic apply, and the Changed and Report
 * events let other code react to switches and receive reports.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace MinoNo.Render
{
    public static class GraphicsTier
    {
        public const string PrefsKey = "MinoNo.GfxTier";
        const string GuardKey = "MinoNo.GfxGuard";
        /// <summary>
        /// Number of frames a non-Classic tier must run, counted by Tick, before the guard key is
        /// cleared.
        /// </summary>
        const int GuardFrames = 300;
        /// <summary>
        /// Unity's built-in UI layer; cameras that render only this layer are skipped.
        /// </summary>
        const int UiLayer = 5;
        /// <summary>
        /// Layer of the host object and therefore of the global Volume; cameras must include it in
        /// their volume mask to be affected by that Volume.
        /// </summary>
        const int VolumeLayer = 0;

        static string s_Tune;
        static bool s_Forced;
        /// <summary>
        /// Set by the first non-Classic Apply; the s_Orig fields then hold the settings that
        /// Classic puts back.
        /// </summary>
        static bool s_HaveOrig;
        static bool s_OrigHdr;
        static int s_OrigMsaa;
        static UpscalingFilterSelection s_OrigUpscale;
        static AnisotropicFiltering s_OrigAniso;
        static float s_OrigLodBias;
        static GameObject s_Host;
        static Volume s_Volume;
        static VolumeProfile s_Profile;
        /// <summary>
        /// Prevents OnBeginContext from being subscribed twice.
        /// </summary>
        static bool s_Hooked;
        /// <summary>
        /// Frames left before the guard key is deleted; 0 means no countdown is running.
        /// </summary>
        static int s_GuardLeft;

        public static GfxTier Current { get; private set; }
        public static GfxTierSettings Settings { get; private set; } = GfxTierSettings.For(GfxTier.Classic);
        public static bool Started { get; private set; }
        public static bool MenuEnabled { get; set; }
        public static bool DevTools { get; set; }
        public static bool ReportEnabled { get; private set; }

        /// <summary>
        /// Replaceable log sink; the default writes "[tag] message" to the Unity console.
        /// </summary>
        public static Action<string, string> Log = delegate(string tag, string msg) { Debug.Log("[" + tag + "] " + msg); };
        public static event Action<string> Report;
        public static event Action<GfxTier> Changed;

        // Anexos de diagnóstico: relatório e/ou overlay carregam o "onde" sem o cliente conhecer o
        // pacote de volumetria (monta-se por concatenação em GfxStats; ao painel chegam como campos
        // extras do JSON). Chamador inexistente ou que falha => simplesmente não se anexa.
        public static event Func<string> ReportExtra;
        public static event Func<string> OverlayExtra;

        /// <summary>
        /// Calls each handler separately, so a handler that throws or returns empty is simply
        /// skipped. Overlay pieces are joined by newlines; report pieces are concatenated with
        /// nothing between them, because GfxStats places the result directly inside the JSON
        /// object.
        /// </summary>
        internal static string Extra(bool overlay)
        {
            var ev = overlay ? OverlayExtra : ReportExtra;
            if (ev == null) return "";
            var sb = new System.Text.StringBuilder();
            foreach (Func<string> f in ev.GetInvocationList())
                try { string s = f(); if (!string.IsNullOrEmpty(s)) sb.Append(overlay && sb.Length > 0 ? "\n" : "").Append(s); }
                catch (Exception) { }
            return sb.ToString();
        }

        /// <summary>
        /// Any value other than Ultra or High gets the Classic label.
        /// </summary>
        public static string Name(GfxTier t)
        {
            switch (t)
            {
                case GfxTier.Ultra: return "Ultra";
                case GfxTier.High: return "Alto";
                default: return "Classico";
            }
        }

        /// <summary>
        /// Accepts digits and names in either language, trimmed and case-insensitive; on failure t
        /// is Classic and the method returns false.
        /// </summary>
        public static bool TryParse(string s, out GfxTier t)
        {
            t = GfxTier.Classic;
            if (string.IsNullOrEmpty(s)) return false;
            switch (s.Trim().ToLowerInvariant())
            {
                case "0": case "classic": case "classico": case "clássico": case "original":
                    t = GfxTier.Classic; return true;
                case "1": case "high": case "alto":
                    t = GfxTier.High; return true;
                case "2": case "ultra":
                    t = GfxTier.Ultra; return true;
                default:
                    return false;
            }
        }

        // Uma vez, no primeiro passo do plugin. Escolhe o nível inicial e, se houver menu,
        // relatório ou nível acima do clássico, cria o hospedeiro e aplica o nível.
        public static void Startup(string configuredDefault, string forced, bool menu, bool report, string tune)
        {
            // Calls after the first do nothing.
            if (Started) return;
            Started = true;
            MenuEnabled = menu;
            ReportEnabled = report;
            s_Tune = tune;

            GfxTier t = GfxTier.Classic;
            string why;
            // Priority order is the forced value, then the saved preference, then the configured
            // default, then Classic. A forced tier is never saved and bypasses the crash guard.
            if (TryParse(forced, out t))
            {
                s_Forced = true;
                why = "forcado (GfxForce)";
            }
            else if (PlayerPrefs.HasKey(PrefsKey))
            {
                // Saved values outside 0..2 are clamped into range.
                t = (GfxTier)Mathf.Clamp(PlayerPrefs.GetInt(PrefsKey, 0), 0, 2);
                why = "salvo";
            }
            else if (TryParse(configuredDefault, out t))
                why = "padrao do pacote (Gfx)";
            else
            {
                t = GfxTier.Classic;
                why = "padrao (Classico)";
            }

            // A última abertura falhou (travou/fechou antes de completar os quadros de guarda)?
            // Volta ao clássico, que é a única configuração conhecida como segura.
            if (t != GfxTier.Classic && PlayerPrefs.GetInt(GuardKey, 0) != 0 && !s_Forced)
            {
                Log("gfx", "a ultima abertura com " + Name((GfxTier)PlayerPrefs.GetInt(GuardKey, 0))
                    + " nao chegou a " + GuardFrames + " quadros: volta ao Classico por seguranca");
                t = GfxTier.Classic;
                why = "trava de seguranca";
                // Also overwrites the saved preference, so the fallback persists into later runs.
                PlayerPrefs.SetInt(PrefsKey, 0);
            }
            // The guard is cleared here in every case; Set writes a new one if the chosen tier is
            // not Classic.
            if (PlayerPrefs.HasKey(GuardKey)) { PlayerPrefs.DeleteKey(GuardKey); PlayerPrefs.Save(); }

            // Classic with neither menu nor report leaves the game untouched: no host is created,
            // so there is no GfxStats, overlay, render hook or guard countdown.
            if (t == GfxTier.Classic && !menu && !report)
            {
                Log("gfx", "nivel grafico: Classico (" + why + "); render original, sem medidor");
                return;
            }

            EnsureHost();
            Log("gfx", "nivel grafico inicial: " + Name(t) + " (" + why + "); menu=" + (menu ? 1 : 0)
                + " relatorio=" + (report ? 1 : 0) + (string.IsNullOrEmpty(tune) ? "" : " ajuste=" + tune)
                + "; GPU " + SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsDeviceType
                + ", SM " + SystemInfo.graphicsShaderLevel + "), " + Screen.width + "x" + Screen.height);
            // save is false because this choice came from a forced value, the saved preference or
            // a default.
            Set(t, save: false);
        }

        // Aplica um nível completo. Reversível: Classico restaura exatamente o que foi medido.
        public static void Set(GfxTier t, bool save)
        {
            EnsureHost();
            GfxTierSettings s = GfxTierSettings.For(t);
            // Afinação explícita (ferramenta `tune`): só o Alto/Ultra aceita. O Classico segue no
            // padrão definido do pacote, sem ajuste (nunca altera o render original do cliente).
            if (t != GfxTier.Classic) s.Tune(s_Tune);
            Current = t;
            Settings = s;
            Apply(t, s);

            // Only player choices (save true) persist, and never while a tier is forced.
            if (save && !s_Forced)
            {
                PlayerPrefs.SetInt(PrefsKey, (int)t);
                PlayerPrefs.Save();
            }
            // Arms the crash guard: the tier number stays in PlayerPrefs until Tick has counted
            // GuardFrames frames, so a crash before then makes the next Startup fall back to
            // Classic.
            if (t != GfxTier.Classic && !s_Forced)
            {
                PlayerPrefs.SetInt(GuardKey, (int)t);
                PlayerPrefs.Save();
                s_GuardLeft = GuardFrames;
            }
            else s_GuardLeft = 0;

            Log("gfx", "nivel " + Name(t) + (t == GfxTier.Classic ? " (render original, nada alterado)" : ": " + s.Describe()));
            // GfxStats subscribes to this event and resets its frame window.
            if (Changed != null) Changed(t);
        }

        /// <summary>
        /// Out-of-range levels are clamped, e.g. 5 becomes 2 and -1 becomes 0.
        /// </summary>
        public static void SetLevel(int level) { Set((GfxTier)Mathf.Clamp(level, 0, 2), save: true); }
        public static int GetLevel() { return (int)Current; }
        /// <summary>
        /// Steps through the three tiers and wraps around, so level 2 goes back to 0.
        /// </summary>
        public static void Cycle() { Set((GfxTier)(((int)Current + 1) % 3), save: true); }

        internal static void EmitReport(string json)
        {
            if (Report != null) Report(json);
        }

        /// <summary>
        /// Creates the host only once; it survives scene loads and carries GfxStats, GfxOverlay
        /// and, later, the Volume.
        /// </summary>
        static void EnsureHost()
        {
            if (s_Host != null) return;
            s_Host = new GameObject("MinoNoGfx");
            s_Host.layer = VolumeLayer;
            UnityEngine.Object.DontDestroyOnLoad(s_Host);
            s_Host.AddComponent<GfxStats>();
            s_Host.AddComponent<GfxOverlay>();
        }

        /// <summary>
        /// Called once per frame from GfxStats.Update; when the count reaches zero, the guard key
        /// is removed, marking this tier as having run long enough.
        /// </summary>
        internal static void Tick()
        {
            if (s_GuardLeft > 0 && --s_GuardLeft == 0)
            {
                PlayerPrefs.DeleteKey(GuardKey);
                PlayerPrefs.Save();
            }
        }

        static UniversalRenderPipelineAsset Urp()
        {
            // Null when the active pipeline is not URP; Apply then changes only the texture and
            // LOD settings.
            return (GraphicsSettings.currentRenderPipeline ?? GraphicsSettings.defaultRenderPipeline) as UniversalRenderPipelineAsset;
        }

        static void Apply(GfxTier t, GfxTierSettings s)
        {
            UniversalRenderPipelineAsset urp = Urp();

            if (t == GfxTier.Classic)
            {
                // If no non-Classic tier has been applied yet, there is nothing to restore;
                // otherwise the anisotropic limits are also reset to 1..16.
                if (s_HaveOrig)
                {
                    if (urp != null)
                    {
                        urp.supportsHDR = s_OrigHdr;
                        urp.msaaSampleCount = s_OrigMsaa;
                        urp.upscalingFilter = s_OrigUpscale;
                    }
                    QualitySettings.anisotropicFiltering = s_OrigAniso;
                    Texture.SetGlobalAnisotropicFilteringLimits(1, 16);
                    QualitySettings.lodBias = s_OrigLodBias;
                }
                if (s_Volume != null) s_Volume.enabled = false;
                RestoreCameras();
                Unhook();
                return;
            }

            // Captured only on the first non-Classic apply, so switching from High to Ultra keeps
            // the values from before any change.
            if (!s_HaveOrig)
            {
                s_HaveOrig = true;
                // A URP Asset pode ser o asset compartilhado do cliente: o valor medido na ativação
                // é a referência que o Classico devolve, nunca um número "de fábrica" inventado.
                if (urp != null)
                {
                    s_OrigHdr = urp.supportsHDR;
                    s_OrigMsaa = urp.msaaSampleCount;
                    s_OrigUpscale = urp.upscalingFilter;
                }
                s_OrigAniso = QualitySettings.anisotropicFiltering;
                s_OrigLodBias = QualitySettings.lodBias;
            }

            if (urp != null)
            {
                urp.supportsHDR = s.hdr;
                urp.msaaSampleCount = s.msaa;
                // FSR is used only when the settings ask for it and the GPU reports shader level
                // 45 or higher; otherwise the captured filter stays.
                urp.upscalingFilter = (s.fsr && SystemInfo.graphicsShaderLevel >= 45)
                    ? UpscalingFilterSelection.FSR : s_OrigUpscale;
            }
            else Log("gfx", "sem URP Asset ativo: so os ajustes de textura e LOD");

            // An anisoMin above 0 forces anisotropic filtering with that minimum level; 0 returns
            // to the captured mode.
            if (s.anisoMin > 0)
            {
                QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
                Texture.SetGlobalAnisotropicFilteringLimits(s.anisoMin, 16);
            }
            else
            {
                QualitySettings.anisotropicFiltering = s_OrigAniso;
                Texture.SetGlobalAnisotropicFilteringLimits(1, 16);
            }

            // The LOD bias never drops below the captured value: captured 1.0 with a minimum of
            // 2.0 gives 2.0, while captured 2.5 stays 2.5.
            QualitySettings.lodBias = s.lodBiasMin > 0f ? Mathf.Max(s_OrigLodBias, s.lodBiasMin) : s_OrigLodBias;

            if (s.postProcess)
            {
                BuildProfile(s);
                // The Volume is added to the host once and reused; priority 1000 places it above
                // scene volumes of lower priority.
                if (s_Volume == null)
                {
                    s_Volume = s_Host.AddComponent<Volume>();
                    s_Volume.isGlobal = true;
                    s_Volume.priority = 1000f;
                    s_Volume.weight = 1f;
                }
                s_Volume.sharedProfile = s_Profile;
                s_Volume.enabled = true;
            }
            else if (s_Volume != null) s_Volume.enabled = false;

            // Hook returns early when already subscribed, so repeated applies add no second
            // handler.
            Hook();
        }

        /// <summary>
        /// The profile and its four overrides are created once; each call then rewrites every
        /// parameter and turns an override off when its strength is zero, so the previous tier's
        /// values are all overwritten.
        /// </summary>
        static void BuildProfile(GfxTierSettings s)
        {
            if (s_Profile == null)
            {
                s_Profile = ScriptableObject.CreateInstance<VolumeProfile>();
                s_Profile.name = "MinoNoGfx";
                s_Profile.Add<Bloom>(true);
                s_Profile.Add<ColorAdjustments>(true);
                s_Profile.Add<Vignette>(true);
                s_Profile.Add<Tonemapping>(true);
            }

            // Each TryGet finds one of the overrides added when the profile was created.
            Bloom bloom; s_Profile.TryGet(out bloom);
            ColorAdjustments col; s_Profile.TryGet(out col);
            Vignette vig; s_Profile.TryGet(out vig);
            Tonemapping tonemap; s_Profile.TryGet(out tonemap);

            bloom.active = s.bloomIntensity > 0f;
            bloom.intensity.value = s.bloomIntensity;
            bloom.threshold.value = s.bloomThreshold;
            bloom.scatter.value = s.bloomScatter;
            bloom.highQualityFiltering.value = s.bloomHQ;
            bloom.downscale.value = BloomDownscaleMode.Half;
            bloom.tint.value = Color.white;

            // Colour adjustments stay off when contrast, saturation and exposure are all zero.
            col.active = s.contrast != 0f || s.saturation != 0f || s.postExposure != 0f;
            col.contrast.value = s.contrast;
            col.saturation.value = s.saturation;
            col.postExposure.value = s.postExposure;
            col.hueShift.value = 0f;
            col.colorFilter.value = Color.white;

            vig.active = s.vignette > 0f;
            vig.intensity.value = s.vignette;
            vig.smoothness.value = s.vignetteSmooth;
            vig.color.value = Color.black;
            vig.center.value = new Vector2(0.5f, 0.5f);
            vig.rounded.value = false;

            tonemap.active = s.tonemap != TonemappingMode.None;
            tonemap.mode.value = s.tonemap;
        }

        // Aplicado por câmera no início de cada contexto de render: cobre a câmera principal, de
        // mapa e de cutscene sem precisar achar cada uma. A câmera de minimapa é render-to-texture:
        // fica de fora (custo e distorção inúteis).
        static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            RenderPipelineManager.beginContextRendering += OnBeginContext;
        }

        static void Unhook()
        {
            if (!s_Hooked) return;
            s_Hooked = false;
            RenderPipelineManager.beginContextRendering -= OnBeginContext;
        }

        /// <summary>
        /// Each camera's own settings, keyed by instance ID and captured the first time it is seen,
        /// so that RestoreCameras can put them back.
        /// </summary>
        static readonly Dictionary<int, CamState> s_Cams = new Dictionary<int, CamState>();

        sealed class CamState
        {
            public UniversalAdditionalCameraData data;
            public bool pp, hdr, msaa;
            public int volMask;
            public Camera cam;
        }

        /// <summary>
        /// Runs before every render context. It changes only base game cameras that draw to the
        /// screen and see more than the UI layer, and it only switches features on, never off.
        /// </summary>
        static void OnBeginContext(ScriptableRenderContext ctx, List<Camera> cameras)
        {
            GfxTierSettings s = Settings;
            for (int i = 0; i < cameras.Count; i++)
            {
                Camera cam = cameras[i];
                if (cam == null || cam.cameraType != CameraType.Game) continue;
                if (cam.targetTexture != null) continue;                      // minimapa: não mexe
                // Example: a culling mask with only layer 5 (32) leaves 32 & ~32 = 0, so the
                // camera is skipped.
                if ((cam.cullingMask & ~(1 << UiLayer)) == 0) continue;       // só-UI: sem mapa ao fundo
                UniversalAdditionalCameraData d;
                if (!cam.TryGetComponent(out d) || d.renderType != CameraRenderType.Base) continue;

                int id = cam.GetInstanceID();
                CamState cs;
                // A record whose camera has been destroyed is replaced with a new record for this
                // camera.
                if (!s_Cams.TryGetValue(id, out cs) || cs.cam == null)
                {
                    cs = new CamState
                    {
                        data = d, cam = cam, pp = d.renderPostProcessing,
                        hdr = cam.allowHDR, msaa = cam.allowMSAA, volMask = (int)d.volumeLayerMask
                    };
                    s_Cams[id] = cs;
                }
                if (s.postProcess && !d.renderPostProcessing) d.renderPostProcessing = true;
                // Adds the host's layer to the camera's volume mask so the global Volume reaches
                // it.
                if (s.postProcess && (d.volumeLayerMask & (1 << VolumeLayer)) == 0)
                    d.volumeLayerMask = (LayerMask)(d.volumeLayerMask | (1 << VolumeLayer));
                if (s.hdr && !cam.allowHDR) cam.allowHDR = true;
                if (s.msaa > 1 && !cam.allowMSAA) cam.allowMSAA = true;
            }
        }

        /// <summary>
        /// Writes back the captured state of each camera that still exists, then drops all records,
        /// so the next non-Classic tier captures fresh values.
        /// </summary>
        static void RestoreCameras()
        {
            foreach (CamState cs in s_Cams.Values)
            {
                if (cs.cam == null || cs.data == null) continue;
                cs.data.renderPostProcessing = cs.pp;
                cs.data.volumeLayerMask = (LayerMask)cs.volMask;
                cs.cam.allowHDR = cs.hdr;
                cs.cam.allowMSAA = cs.msaa;
            }
            s_Cams.Clear();
        }

        public static float RenderScale
        {
            // Returns 1 when no URP asset is active.
            get { UniversalRenderPipelineAsset u = Urp(); return u != null ? u.renderScale : 1f; }
        }
    }
}
