using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace MinoNo.Render
{
    /// <summary>
    /// UI sobre o 3D na camada "UI" (5): stack de camera de overlay no URP, correcao de shaders e
    /// fontes em hierarquias UGUI, ordem de desenho das telas e relatorio de diagnostico.
    /// </summary>
    public static class UiRender
    {
        /// <summary>
        /// Unity's built-in "UI" layer.
        /// </summary>
        public const int UiLayer = 5;

        private static Font s_Fallback;

        /// <summary>Fonte de fallback (built-in do runtime, valida em editor e player).</summary>
        public static Font FallbackFont
        {
            get
            {
                // The Unity null check also catches a font that was destroyed, so it gets loaded
                // again. If the lookup throws, the value stays null, the next access tries again,
                // and FixHierarchy skips its font step.
                if (s_Fallback == null)
                {
                    try
                    {
                        s_Fallback = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                    }
                    catch { }
                }
                return s_Fallback;
            }
        }

        /// <summary>Stacka uma camera de overlay (Canvas Screen Space - Camera / World) sobre a
        /// camera 3D do URP. Retorno: true se ambas tinham UniversalAdditionalCameraData.</summary>
        public static bool StackOverlay(Camera baseCam, Camera overlay)
        {
            if (baseCam == null || overlay == null) return false;
            UniversalAdditionalCameraData baseData = baseCam.GetUniversalAdditionalCameraData();
            UniversalAdditionalCameraData overlayData = overlay.GetUniversalAdditionalCameraData();
            // If either camera has no URP data, both cameras are left untouched.
            if (baseData == null || overlayData == null) return false;
            baseData.renderType = CameraRenderType.Base;
            overlayData.renderType = CameraRenderType.Overlay;
            // The Contains check lets repeated calls run without adding the same overlay to the
            // stack twice.
            if (!baseData.cameraStack.Contains(overlay)) baseData.cameraStack.Add(overlay);
            return true;
        }

        /// <summary>Aplica os fix-ups em massa no prefab/tela: shaders portados e textos sem fonte
        /// recebem a fonte de runtime. Retorna o total de substituicoes.</summary>
        public static int FixHierarchy(GameObject go)
        {
            if (go == null) return 0;
            // The shader swap count is part of the returned total, next to the font fixes.
            int n = ShaderSwap.FixHierarchy(go, true);
            foreach (Text txt in go.GetComponentsInChildren<Text>(true))
            {
                if (txt.font == null && FallbackFont != null)
                {
                    // prefab sem fonte serializada: recebe a fonte de fallback
                    txt.font = FallbackFont;
                    // This counter is static, so it adds up across every call and every root and
                    // is never reset here. Describe reports this global figure, not a per-root
                    // count.
                    fontsFixed++;
                    n++;
                }
            }
            return n;
        }
        public static int fontsFixed;

        /// <summary>
        /// Makes a JSON string literal: null becomes the bare token null, carriage returns are
        /// dropped and other control characters become \u escapes. Example: a"b gives "a\"b".
        /// </summary>
        private static string J(string s)
        {
            if (s == null) return "null";
            string e = s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "");
            e = Regex.Replace(e, @"[\x00-\x1f]", m => "\\u" + ((int)m.Value[0]).ToString("x4"));
            return "\"" + e + "\"";
        }

        /// <summary>
        /// Path below root, with root itself left out. Example: root/Panel/Label gives
        /// "Panel/Label", and t == root gives "". If root is not an ancestor, the path runs up to
        /// the scene root.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            List<string> parts = new List<string>();
            for (Transform c = t; c != null && c != root; c = c.parent) parts.Add(c.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Canvas override-sorting com order = layer*200 + orderInLayer e, nas layers acima de 2,
        /// profundidade local fixa em z = -700 - (layer-2)*200. Garante um GraphicRaycaster.
        /// </summary>
        public static Canvas ApplyLayer(GameObject uiRoot, int layer, int orderInLayer)
        {
            Canvas c = uiRoot.GetComponent<Canvas>();
            if (c == null) c = uiRoot.AddComponent<Canvas>();
            c.overrideSorting = true;
            // Each layer gets a band of 200 orders. Example: layer 3 with order 5 gives 605. An
            // orderInLayer of 200 or more reaches into the next layer's band.
            c.sortingOrder = layer * 200 + orderInLayer;
            // sem raycaster o input da tela nao chega
            if (uiRoot.GetComponent<GraphicRaycaster>() == null) uiRoot.AddComponent<GraphicRaycaster>();
            // Layers 2 and below keep their z value. Example: layer 3 gives z = -900, and layer 4
            // gives -1100.
            if (layer > 2)
            {
                Vector3 p = uiRoot.transform.localPosition;
                uiRoot.transform.localPosition = new Vector3(p.x, p.y, -700 - (layer - 2) * 200);
            }
            return c;
        }

        /// <summary>Relatorio JSON de um root UGUI, agrupado por tipo de grafico, material, shader
        /// nao suportado, fonte e canvas.</summary>
        public static string Describe(GameObject go)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Inactive graphics are included, so "graphics" counts hidden ones too, while "active"
            // counts only those that are active and enabled.
            Graphic[] graphics = go.GetComponentsInChildren<Graphic>(true);
            Dictionary<string, int> byType = new Dictionary<string, int>();
            Dictionary<string, int> byFont = new Dictionary<string, int>();
            Dictionary<string, int> byMat = new Dictionary<string, int>();
            Dictionary<string, int> byShader = new Dictionary<string, int>();
            int total = 0, active = 0, nullSprite = 0, nullFont = 0, nullTex = 0;
            List<string> textLines = new List<string>();
            foreach (Graphic g in graphics)
            {
                Type t = g.GetType();
                byType.TryGetValue(t.Name, out int tn);
                byType[t.Name] = tn + 1;
                if (g.isActiveAndEnabled) active++;
                Material m = g.material;
                // The default material is reported by its shader name only, so every graphic that
                // uses it falls into one group.
                string mat = m == null ? "<null>" : (m == g.defaultMaterial
                    ? "default(" + (m.shader ? m.shader.name : "?") + ")" : m.name + "|" + (m.shader ? m.shader.name : "?"));
                byMat.TryGetValue(mat, out int mn);
                byMat[mat] = mn + 1;
                if (m != null && m.shader != null && !m.shader.isSupported)
                {
                    byShader.TryGetValue(m.shader.name, out int sn);
                    byShader[m.shader.name] = sn + 1;
                }
                // A missing sprite or texture counts only on graphics that are drawn.
                if (g is Image img && img.sprite == null && img.isActiveAndEnabled) nullSprite++;
                if (g is RawImage ri && ri.texture == null && ri.isActiveAndEnabled) nullTex++;
                if (g is Text txt)
                {
                    string f = txt.font == null ? "<null>" : txt.font.name + (txt.font.dynamic ? " (dinamica)" : "");
                    byFont.TryGetValue(f, out int fn);
                    byFont[f] = fn + 1;
                    if (txt.font == null) nullFont++;
                    // Only the first 40 active texts are listed, to keep the report small.
                    if (txt.isActiveAndEnabled && textLines.Count < 40)
                        textLines.Add("{\"path\":" + J(PathOf(txt.transform, go.transform)) + ",\"text\":" + J(txt.text) + ",\"size\":"
                            + txt.fontSize.ToString() + "}");
                }
                total++;
            }
            string[] canvasInfo = go.GetComponentsInChildren<Canvas>(true).Select(c =>
                "{\"path\":" + J(PathOf(c.transform, go.transform)) + ",\"override\":" + (c.overrideSorting ? "true" : "false")
                + ",\"order\":" + c.sortingOrder.ToString() + ",\"mode\":" + J(c.renderMode.ToString()) + "}").ToArray();
            string Dict(Dictionary<string, int> d)
            {
                // Keys are sorted by count, most frequent first.
                return "{" + string.Join(",", d.OrderByDescending(kv => kv.Value).Select(kv => J(kv.Key) + ":" + kv.Value.ToString())) + "}";
            }
            StringBuilder sb = new StringBuilder("{");
            sb.Append("\"name\":").Append(J(go.name)).Append(",\"graphics\":").Append(total).Append(",\"active\":").Append(active)
              .Append(",\"byType\":").Append(Dict(byType))
              .Append(",\"materials\":").Append(Dict(byMat)).Append(",\"unsupported\":").Append(Dict(byShader))
              .Append(",\"fonts\":").Append(Dict(byFont)).Append(",\"nullFont\":").Append(nullFont)
              .Append(",\"nullSpriteActive\":").Append(nullSprite).Append(",\"nullTextureActive\":").Append(nullTex)
              .Append(",\"canvases\":[").Append(string.Join(",", canvasInfo)).Append(']')
              .Append(",\"texts\":[").Append(string.Join(",", textLines)).Append(']')
              .Append(",\"fontsFixed\":").Append(fontsFixed.ToString(inv)).Append('}');
            return sb.ToString();
        }
    }
}
