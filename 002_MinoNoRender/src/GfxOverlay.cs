/*
 * Draws an IMGUI overlay while GraphicsTier.MenuEnabled is set. It shows a compact graphics button
 * that toggles GfxPanel. With developer tools it adds a details toggle, HD on/off and compare
 * buttons, and a stats box. A compare label or a short toast can also appear. Each clickable
 * rectangle it draws is recorded in a static list that is reset on every Layout event, and the
 * game's input handler asks HitTest whether a touch landed on one of them. Styles are built lazily
 * and rebuilt whenever the scale derived from screen height changes.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MinoNo.Render
{
    // Sobreposicao IMGUI minima: o botao compacto e, apenas com ferramentas de desenvolvedor,
    // o medidor de desempenho ao abrir. API de IMGUI e compativel com todos os
    // backends de renderizacao da Unity.
    public sealed class GfxOverlay : MonoBehaviour
    {
        /// <summary>
        /// Built lazily inside OnGUI; a null m_Button means no style has been built yet.
        /// </summary>
        GUIStyle m_Button, m_Label, m_Big, m_Text, m_Box;
        bool m_Details;
        /// <summary>
        /// Scale the current styles were built for, compared on each OnGUI call.
        /// </summary>
        float m_Scale;
        /// <summary>
        /// Shared by OnGUI, which fills it, and HitTest, which reads it; s_AreasFrame records the
        /// frame of the last Layout reset.
        /// </summary>
        static readonly List<Rect> s_Areas = new List<Rect>();
        static int s_AreasFrame = -1;

        // Usado pelo tratador de entrada do jogo: retorna true quando o toque cai sobre
        // a sobreposicao, para nao virar 'tiro' na area desenhada.
        public static bool HitTest(float x, float yFromBottom)
        {
            // The recorded areas are only trusted for 5 frames after the last Layout reset, so if
            // OnGUI stops running, old rectangles stop swallowing touches.
            if (!GraphicsTier.MenuEnabled || Time.frameCount - s_AreasFrame > 5) return false;
            // Converts a bottom-origin input y to GUI's top-origin space, e.g. height 1080 and
            // yFromBottom 1000 give y 80.
            Vector2 p = new Vector2(x, Screen.height - yFromBottom);
            for (int i = 0; i < s_Areas.Count; i++) if (s_Areas[i].Contains(p)) return true;
            return false;
        }

        // Botao que registra sua area antes de desenhar, para o redirecionamento.
        bool Btn(Rect r, string text)
        {
            // The area is recorded whether or not the button is clicked. Entries from later events
            // of the same frame pile up until the next Layout clears them, which doesn't change
            // HitTest's answer.
            s_Areas.Add(r);
            return GUI.Button(r, text, m_Button);
        }

        void OnGUI()
        {
            // Returning here leaves the last areas in place, but HitTest checks MenuEnabled too,
            // so they are ignored.
            if (!GraphicsTier.MenuEnabled) return;
            if (Event.current.type == EventType.Layout)
            {
                s_Areas.Clear(); s_AreasFrame = Time.frameCount;
            }
            // 720 pixels is the baseline and the scale never drops below 1: height 1080 gives 1.5,
            // height 600 gives 1.
            float scale = Mathf.Max(1f, Screen.height / 720f);
            if (m_Button == null || !Mathf.Approximately(scale, m_Scale))
            {
                m_Scale = scale;
                m_Button = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(13 * scale), alignment = TextAnchor.MiddleCenter };
                m_Label = new GUIStyle(GUI.skin.box) { fontSize = Mathf.RoundToInt(11 * scale), alignment = TextAnchor.UpperLeft, wordWrap = false };
                m_Label.normal.textColor = Color.white;
                m_Big = new GUIStyle(GUI.skin.box) { fontSize = Mathf.RoundToInt(26 * scale), alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                m_Big.normal.textColor = Color.white;
                m_Text = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(14 * scale), wordWrap = true, richText = true, alignment = TextAnchor.MiddleLeft };
                m_Text.normal.textColor = Color.white;
                m_Box = new GUIStyle(GUI.skin.box);
            }

            Rect safe = Screen.safeArea;
            float w = 190 * scale;
            float h = 26 * scale;
            // Centres the button on 30% of the safe area's width; safeArea is bottom-origin, so
            // Screen.height - safe.yMax is the top inset in GUI coordinates.
            float x0 = safe.x + safe.width * 0.30f - w / 2f;
            float y = Screen.height - safe.yMax + 2 * scale;
            Color keep = GUI.color;
            // The 0.78 alpha applies to every control drawn after this until the colour is reset.
            GUI.color = new Color(1, 1, 1, 0.78f);

            bool dev = GraphicsTier.DevTools;
            // Any tier that is neither Classic nor High is shown with the "ultra" text key.
            string tierName = GfxText.T(GraphicsTier.Current == GfxTier.Classic ? "classic" : GraphicsTier.Current == GfxTier.High ? "high" : "ultra");
            string btn = GfxText.T("btn") + ": " + tierName
                       + (HdVisual.Effective ? " · HD" : "")
                       + (dev ? "  " + GfxStats.fps.ToString("0", CultureInfo.InvariantCulture) + " fps" : "");
            // Without developer tools there is no fps suffix, so the button is narrower.
            if (!dev) w = 170 * scale;
            if (Btn(new Rect(x0, y, w, h), btn)) GfxPanel.Toggle();
            // Diagnostico e protecoes de renderizacao ficam atras das ferramentas de desenvolvedor.
            if (dev && Btn(new Rect(x0 + w + 2 * scale, y, h, h), m_Details ? "–" : "i")) m_Details = !m_Details;

            // Interruptor rapido HD/Classico + comparacao lado a lado, a direita
            // do botao (so nos niveis HD: na Classica nao ha o que alternar).
            if (dev && HdVisual.Available && GraphicsTier.Current != GfxTier.Classic)
            {
                // Starts past the main button, the square details button (width h) and two 2*scale
                // gaps.
                float x2 = x0 + w + h + 4 * scale;
                if (Btn(new Rect(x2, y, 92 * scale, h), HdVisual.On ? "HD: ligado" : "HD: desligado"))
                { HdVisual.StopCompare(); HdVisual.Toggle(); }
                if (Btn(new Rect(x2 + 94 * scale, y, 104 * scale, h),
                    HdVisual.Comparing ? "Parar comparação" : "Comparar"))
                    HdVisual.ToggleCompare();
            }

            if (GfxPanel.Visible)
            {
                // The panel is drawn in the caller's original colour; the translucent colour is
                // restored afterwards for the rest of the overlay.
                GUI.color = keep;  // o painel tem fundo opaco proprio
                // GfxPanel.Draw returns the rectangle it used, which is registered so touches on
                // the panel are caught too.
                s_Areas.Add(GfxPanel.Draw(scale, m_Button, m_Text, m_Box));
                GUI.color = new Color(1, 1, 1, 0.78f);
            }
            // The stats box is hidden while the panel is open.
            if (dev && m_Details && !GfxPanel.Visible)
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                string txt = string.Format(inv,
                    "{0:0.0} ms média · p95 {1:0.0} · p99 {2:0.0} · pior {3:0}\nmeta {4} fps · escala {5:0.00} · {6}x{7}\nmemória {8} MB (Unity {9}, Mono {10}) · RAM {11} MB\nmapa {12}: {13:0.0} s\n{14}",
                    GfxStats.avgMs, GfxStats.p95Ms, GfxStats.p99Ms, GfxStats.maxMs,
                    Application.targetFrameRate, GraphicsTier.RenderScale, Screen.width, Screen.height,
                    GfxStats.pssMb >= 0 ? GfxStats.pssMb.ToString(inv) : "?",
                    GfxStats.unityMb, GfxStats.monoMb, SystemInfo.systemMemorySize,
                    GfxStats.lastMapName, GfxStats.lastMapLoad, SystemInfo.graphicsDeviceName);
                string extra = GraphicsTier.Extra(true);
                if (extra.Length > 0) txt += "\n" + extra;
                // Height units are 84 for the base text plus 16 per extra line, e.g. two extra
                // lines at scale 1.5 give (84+32)*1.5 = 174.
                float lines = 84 + (extra.Length > 0 ? 16 * extra.Split('\n').Length : 0);
                float ph = lines * scale;
                Rect r = new Rect(x0, y + h + 2 * scale, (extra.Length > 0 ? 540f : 330f) * scale, ph);
                s_Areas.Add(r);
                GUI.Box(r, txt, m_Label);
            }
            // Rotulo da comparacao (indica como esta sendo desenhado agora)
            if (HdVisual.Comparing)
            {
                // The comparison label is checked before the toast, so it always takes priority
                // over it.
                GUI.color = new Color(1, 1, 1, 0.92f);
                GUI.Box(new Rect(safe.x + safe.width * 0.25f, Screen.height - safe.yMax + h + 10 * scale,
                    safe.width * 0.5f, 48 * scale),
                    HdVisual.On ? "HD  (texturas HD · relevo · brilho · escala 1,0 · nitidez)" : "CLÁSSICO  (texturas originais)", m_Big);
            }
            // Aviso breve
            else if (HdVisual.Toast != null && Time.unscaledTime < HdVisual.ToastUntil)
            {
                GUI.color = new Color(1, 1, 1, 0.9f);
                GUI.Box(new Rect(safe.x + safe.width * 0.2f, Screen.height - safe.yMax + h + 8 * scale,
                    safe.width * 0.6f, 28 * scale), HdVisual.Toast, m_Button);
            }
            // Restores GUI.color so IMGUI code that draws after this isn't tinted.
            GUI.color = keep;
        }
    }
}
