/*
 * Holds the rendering values for a graphics quality tier. For builds the presets, and Tune
 * overwrites single fields from a text list of key=value pairs. Describe renders the current
 * values as one line of text. Values that Tune cannot parse leave the preset value unchanged.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MinoNo.Render
{
    /// <summary>Valores de renderização de cada nível de qualidade, ajustáveis por texto
    /// no formato "chave=valor" separado por vírgula ou ponto e vírgula.</summary>
    [Serializable]
    public sealed class GfxTierSettings
    {
        public bool hdr;
        /// <summary>
        /// These field initialisers are the defaults, and For uses them for the Classic tier and
        /// any tier other than High or Ultra.
        /// </summary>
        public int msaa = 1;
        public bool postProcess;
        public float bloomIntensity;
        public float bloomThreshold = 1f;
        public float bloomScatter = 0.6f;
        public bool bloomHQ;
        public float contrast;
        public float saturation;
        public float postExposure;
        public float vignette;
        public float vignetteSmooth = 0.35f;
        public TonemappingMode tonemap;
        public int anisoMin;
        public float lodBiasMin;
        public bool fsr;

        public static GfxTierSettings For(GfxTier t)
        {
            switch (t)
            {
                case GfxTier.High:
                    return new GfxTierSettings
                    {
                        hdr = true, msaa = 2, postProcess = true,
                        bloomIntensity = 0.5f, bloomThreshold = 1f, bloomScatter = 0.6f, bloomHQ = false,
                        contrast = 8f, saturation = 8f, vignette = 0.16f,
                        anisoMin = 4, lodBiasMin = 1f
                    };
                case GfxTier.Ultra:
                    return new GfxTierSettings
                    {
                        hdr = true, msaa = 4, postProcess = true,
                        bloomIntensity = 0.75f, bloomThreshold = 0.95f, bloomScatter = 0.65f, bloomHQ = true,
                        contrast = 12f, saturation = 12f, vignette = 0.2f,
                        anisoMin = 8, lodBiasMin = 2f, fsr = true
                    };
                default:
                    return new GfxTierSettings();
            }
        }

        /// <summary>
        /// Pairs are separated by commas or semicolons. Keys are trimmed and lowercased, and
        /// unknown keys are ignored. For example "MSAA=3; bloom=0.8, tonemap=aces" sets msaa to 3,
        /// bloomIntensity to 0.8 and tonemap to ACES.
        /// </summary>
        public void Tune(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return;
            foreach (string part in spec.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                // A part with no '=' or with an empty key before it is skipped.
                if (eq <= 0) continue;
                string key = part.Substring(0, eq).Trim().ToLowerInvariant();
                string val = part.Substring(eq + 1).Trim();
                bool isNum = float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float num);
                // Only 1, true or on count as true, so a flag key given any other value, such as
                // hdr=yes, turns that setting off.
                bool flag = val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase) || val.Equals("on", StringComparison.OrdinalIgnoreCase);
                switch (key)
                {
                    case "hdr": hdr = flag; break;
                    // The value is truncated and then clamped, so 2.9 becomes 2 and 12 becomes 8.
                    case "msaa": if (isNum) msaa = Mathf.Clamp((int)num, 1, 8); break;
                    case "pp": postProcess = flag; break;
                    case "bloom": if (isNum) bloomIntensity = num; break;
                    case "threshold": if (isNum) bloomThreshold = num; break;
                    case "scatter": if (isNum) bloomScatter = num; break;
                    case "bloomhq": bloomHQ = flag; break;
                    case "contrast": if (isNum) contrast = num; break;
                    case "saturation": if (isNum) saturation = num; break;
                    case "exposure": if (isNum) postExposure = num; break;
                    case "vignette": if (isNum) vignette = num; break;
                    case "tonemap":
                        // Any value that starts with neither aces nor neutral sets tonemapping to
                        // None.
                        tonemap = val.StartsWith("aces", StringComparison.OrdinalIgnoreCase) ? TonemappingMode.ACES
                            : val.StartsWith("neutral", StringComparison.OrdinalIgnoreCase) ? TonemappingMode.Neutral
                            : TonemappingMode.None;
                        break;
                    // Clamped to between 0 and 16 after truncation.
                    case "aniso": if (isNum) anisoMin = Mathf.Clamp((int)num, 0, 16); break;
                    case "lodbias": if (isNum) lodBiasMin = num; break;
                    case "fsr": fsr = flag; break;
                }
            }
        }

        /// <summary>
        /// Bloom intensity, threshold and scatter are printed as one slash-separated group, with "
        /// HQ" added when bloomHQ is set. Some labels differ from the keys Tune reads (contraste
        /// rather than contrast), so the output cannot always be fed back to Tune unchanged.
        /// </summary>
        public string Describe() =>
            string.Format(CultureInfo.InvariantCulture,
                "hdr={0} msaa={1} pp={2} bloom={3:0.##}/{4:0.##}/{5:0.##}{6} contraste={7:0.#} saturacao={8:0.#} exposicao={9:0.##} vinheta={10:0.##} tonemap={11} aniso={12} lodBias>={13:0.#} fsr={14}",
                hdr ? 1 : 0, msaa, postProcess ? 1 : 0, bloomIntensity, bloomThreshold, bloomScatter, bloomHQ ? " HQ" : "",
                contrast, saturation, postExposure, vignette, tonemap, anisoMin, lodBiasMin, fsr ? 1 : 0);
    }
}
