/*
 * Draws the graphics settings window with Unity's immediate-mode GUI, so the caller must call Draw
 * once per GUI pass while Visible is true. The window holds a quality-tier row, plus a
 * character-pack row and an HD-pack section when each of those packs is configured. Choices go
 * straight to GraphicsTier, CharPack, HdVisual and HdDownload. The one piece of state that
 * outlives a frame is s_Pick, a remote HD level the user has selected but not yet made active; the
 * status row below the level buttons offers to download it. Hide clears that selection.
 */
using System;
using UnityEngine;

namespace MinoNo.Render
{
    /// <summary>Painel de gráficos: nível de qualidade, pack de personagens e pack HD.</summary>
    public static class GfxPanel
    {
        /// <summary>
        /// Remote HD level selected but not yet active, or null when there is none; it takes
        /// priority over the active level when buttons are highlighted.
        /// </summary>
        static string s_Pick;
        /// <summary>
        /// Kept between frames so the scroll position survives each redraw.
        /// </summary>
        static Vector2 s_Scroll;

        public static bool Visible { get; private set; }

        /// <summary>
        /// The HD index is only refreshed for a remote pack, because a local pack has no catalogue
        /// to fetch.
        /// </summary>
        public static void Show()
        {
            Visible = true;
            if (HdPack.Remote) HdDownload.RefreshIndex();
        }

        public static void Hide() { Visible = false; s_Pick = null; }
        public static void Toggle() { if (Visible) Hide(); else Show(); }

        internal static Rect Draw(float scale, GUIStyle button, GUIStyle label, GUIStyle box)
        {
            // Rect centrado dentro do safe area
            Rect safe = Screen.safeArea;
            // Width is the safe area minus a 16-unit scaled margin, capped at 640 scaled units. At
            // scale 1 on a 1920x1080 safe area this gives 640x400, and on a 600-wide safe area it
            // gives 584.
            float w = Mathf.Min(safe.width - 16f * scale, 640f * scale);
            float h = Mathf.Min(safe.height - 16f * scale, 400f * scale);
            // safeArea em coordenadas de baixo, o Box em coordenadas de cima do GUI
            Rect win = new(safe.x + (safe.width - w) * 0.5f, Screen.height - safe.yMax + (safe.height - h) * 0.5f, w, h);
            Color tint = GUI.color;
            // Only the window background gets the 0.97 alpha; the previous colour is restored
            // straight after so the controls are unaffected.
            GUI.color = new Color(1f, 1f, 1f, 0.97f);
            GUI.Box(win, "", box);
            GUI.Box(win, "", box);
            GUI.color = tint;
            float bh = 34f * scale;
            // The area is inset 10 scaled units on each side and 8 at the top and bottom. Every
            // Begin call here is matched by an End before return, which Unity's layout requires.
            GUILayout.BeginArea(new Rect(win.x + 10f * scale, win.y + 8f * scale, win.width - 20f * scale, win.height - 16f * scale));
            s_Scroll = GUILayout.BeginScrollView(s_Scroll);

            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>" + GfxText.T("title") + "</b>", label);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(GfxText.T("close"), button, GUILayout.Height(bh), GUILayout.Width(110f * scale))) Hide();
            GUILayout.EndHorizontal();

            GUILayout.Label(GfxText.T("quality"), label);
            GUILayout.BeginHorizontal();
            // Each tier button stops any HD comparison before changing the tier.
            if (Choice(GfxText.T("classic"), GraphicsTier.Current == GfxTier.Classic, button, bh))
            {
                HdVisual.StopCompare();
                GraphicsTier.Set(GfxTier.Classic, true);
            }
            if (Choice(GfxText.T("high"), GraphicsTier.Current == GfxTier.High, button, bh))
            {
                HdVisual.StopCompare();
                GraphicsTier.Set(GfxTier.High, true);
            }
            if (Choice(GfxText.T("ultra"), GraphicsTier.Current == GfxTier.Ultra, button, bh))
            {
                HdVisual.StopCompare();
                GraphicsTier.Set(GfxTier.Ultra, true);
            }
            GUILayout.EndHorizontal();

            if (CharPack.Configured) DrawChars(button, label, bh, scale);

            if (HdPack.Configured) DrawHd(scale, button, label, bh);

            GUILayout.EndScrollView();
            GUILayout.EndArea();
            return win;
        }

        /// <summary>
        /// Draws an option button, highlighting it and prefixing a dot when it is active. It
        /// reports a click only on an inactive option, so clicking the current choice does nothing.
        /// </summary>
        static bool Choice(string text, bool on, GUIStyle style, float h)
        {
            Color bg = GUI.backgroundColor;
            if (on) GUI.backgroundColor = new Color(0.35f, 0.75f, 1f, 1f);  // destaca a opção ativa
            bool clicked = GUILayout.Button(on ? "● " + text : text, style, GUILayout.Height(h));
            GUI.backgroundColor = bg;
            return clicked && !on;
        }

        static void DrawChars(GUIStyle button, GUIStyle label, float bh, float scale)
        {
            GUILayout.Space(6f * scale);
            GUILayout.Label(GfxText.F("chars", CharPack.Classes), label);
            GUILayout.BeginHorizontal();
            bool on = CharPack.Wanted;
            if (Choice(GfxText.T("on"), on, button, bh)) CharPack.Set(true);
            if (Choice(GfxText.T("off"), !on, button, bh)) CharPack.Set(false);
            GUILayout.EndHorizontal();
            if (CharPack.NeedsReopen) GUILayout.Label("<b>" + GfxText.T("chars_reopen") + "</b>", label);
        }

        static void DrawHd(float scale, GUIStyle button, GUIStyle label, float bh)
        {
            GUILayout.Space(6f * scale);
            GUILayout.Label(GfxText.T("hd"), label);
            bool remote = HdPack.Remote;
            // Level currently shown. It is empty unless HD is installed and visually on; a remote
            // pack reports its installed level, and a local pack uses the fixed token "pack".
            string cur = HdPack.Installed && HdVisual.On ? (remote ? HdPack.Level : "pack") : "";
            string inst = remote ? HdDownload.InstalledLevel : (HdPack.Installed ? "pack" : "");
            GUILayout.BeginHorizontal();
            // Off counts as active only when no HD level is shown and no selection is pending.
            if (Choice(GfxText.T("off"), cur.Length == 0 && s_Pick == null, button, bh))
            {
                s_Pick = null;
                HdVisual.StopCompare();
                if (HdPack.Installed) HdVisual.Set(false);
            }
            if (remote)
            {
                // nível fora do catálogo só aparece se for o instalado
                foreach (string lv in HdDownload.Levels)
                {
                    HdDownload.LevelInfo info = HdDownload.Info(lv);
                    // Levels missing from the catalogue are skipped unless they are the installed
                    // one; they are shown without a size line.
                    if (info == null && lv != inst) continue;
                    string txt = GfxText.LevelName(lv) + (info != null ? "\n" + GfxText.Size(info.bytes) : "");
                    bool on = s_Pick != null ? s_Pick == lv : cur == lv;
                    // Level buttons are 1.5 times taller so the name and the size fit on two
                    // lines.
                    if (Choice(txt, on, button, bh * 1.5f)) Pick(lv);
                }
            }
            else if (Choice("HD", cur.Length > 0, button, bh))
            {
                s_Pick = null;
                Enable();
            }
            GUILayout.EndHorizontal();
            if (!remote) return;

            string status = null;
            HdDownload.Phase ph = HdDownload.State;
            string working = GfxText.LevelName(HdDownload.Working);
            GUILayout.BeginHorizontal();
            if (HdDownload.Busy)
            {
                // Percentage is guarded against a zero total; for example 50 of 200 bytes gives
                // 25.
                int pct = HdDownload.TotalBytes > 0 ? (int)(100 * HdDownload.DoneBytes / HdDownload.TotalBytes) : 0;
                // The status text follows the download phase: extracting shows a check message
                // with the percentage, index shows a preparing message, and any other phase shows
                // download progress, with a part counter when there is more than one part.
                status = ph == HdDownload.Phase.Extracting ? GfxText.F("st_check", working, pct)
                    : ph == HdDownload.Phase.Index ? GfxText.F("st_prep", working)
                    : GfxText.F("st_dl", working, pct, GfxText.Size(HdDownload.DoneBytes), GfxText.Size(HdDownload.TotalBytes)) + (HdDownload.PartCount > 1 ? " · " + GfxText.F("st_part", HdDownload.PartNumber, HdDownload.PartCount) : "");
                GUILayout.Label(status, label);
                if (GUILayout.Button(GfxText.T("cancel"), button, GUILayout.Height(bh), GUILayout.Width(140f * scale))) HdDownload.Cancel();
            }
            else if (s_Pick != null && (s_Pick != HdDownload.InstalledLevel || HdDownload.UpdateAvailable))
            {
                HdDownload.LevelInfo info = HdDownload.Info(s_Pick);
                // Error, no-space and paused messages apply only when the job that hit them is for
                // the selected level; otherwise the pending-download size or an index message is
                // shown.
                if (ph == HdDownload.Phase.NoSpace && HdDownload.Working == s_Pick) status = GfxText.F("st_nospace", GfxText.Size(HdDownload.NeedBytes), GfxText.Size(HdDownload.FreeBytes));
                else if (ph == HdDownload.Phase.Error && HdDownload.Working == s_Pick) status = GfxText.F("st_error", HdDownload.Error);
                else if (ph == HdDownload.Phase.Cancelled && HdDownload.Working == s_Pick) status = GfxText.T("st_paused");
                else status = info != null ? GfxText.F("st_pick", GfxText.LevelName(s_Pick), GfxText.Size(HdDownload.MissingBytes(s_Pick))) : GfxText.T("st_index");
                GUILayout.Label(status, label);
                string act = ph == HdDownload.Phase.Error && HdDownload.Working == s_Pick ? GfxText.T("retry")
                    : ph == HdDownload.Phase.Cancelled && HdDownload.Working == s_Pick ? GfxText.T("resume")
                    : GfxText.T("download");
                // Without catalogue info there is nothing to start, so the button is hidden.
                if (info != null && GUILayout.Button(act, button, GUILayout.Height(bh), GUILayout.Width(160f * scale))) HdDownload.Start(s_Pick);
            }
            else if (ph == HdDownload.Phase.Done && HdDownload.RestartNeeded)
            {
                GUILayout.Label(GfxText.T("st_restart"), label);
            }
            else if (HdPack.State.StartsWith("falhou", StringComparison.Ordinal)) GUILayout.Label(GfxText.F("st_failed", HdPack.State), label);
            else if (HdDownload.InstalledLevel.Length > 0)
            {
                string lv = GfxText.LevelName(HdDownload.InstalledLevel), size = GfxText.Size(HdDownload.InstalledBytes);
                GUILayout.Label((ph == HdDownload.Phase.Done ? GfxText.F("st_ready", lv)
                    : GfxText.F(HdVisual.On ? "st_inst" : "st_inst_off", lv, size))
                    + (HdDownload.UpdateAvailable ? " " + GfxText.F("st_upd", GfxText.Size(HdDownload.MissingBytes(HdDownload.InstalledLevel))) : ""), label);
                if (HdDownload.UpdateAvailable && GUILayout.Button(GfxText.T("update"), button, GUILayout.Height(bh), GUILayout.Width(140f * scale)))
                    HdDownload.Start(HdDownload.InstalledLevel);
                if (GUILayout.Button(GfxText.T("delete"), button, GUILayout.Height(bh), GUILayout.Width(170f * scale)))
                {
                    s_Pick = null;
                    HdDownload.Delete();
                }
            }
            else if (!HdDownload.IndexOk) GUILayout.Label(HdDownload.IndexLoading ? GfxText.T("st_index") : GfxText.T("st_noindex"), label);
            else GUILayout.Label(GfxText.T("st_none"), label);
            GUILayout.EndHorizontal();
            // The retry button appears only when the index is neither loaded nor loading.
            if (!HdDownload.IndexOk && !HdDownload.IndexLoading
                && GUILayout.Button(GfxText.T("retry"), button, GUILayout.Height(bh), GUILayout.Width(160f * scale)))
                HdDownload.RefreshIndex();
            if (HdPack.NeedsReopen && HdVisual.Effective) GUILayout.Label("<b>" + GfxText.T("hint_reopen") + "</b>", label);

            // The hint text is shrunk to 85 percent of the label size, so a 20-point label gives
            // 17. The tier hint is added only under Classic.
            GUILayout.Label("<size=" + Mathf.RoundToInt(label.fontSize * 0.85f) + ">" + GfxText.T("hint_lv")
                + (GraphicsTier.Current == GfxTier.Classic ? "\n" + GfxText.T("hint_tier") : "") + "</size>", label);
        }

        /// <summary>
        /// If the chosen level is already installed, current and is the HD pack's level, it is
        /// turned on at once. Otherwise it is only recorded as the pending selection, and the
        /// status row then offers the download.
        /// </summary>
        static void Pick(string lv)
        {
            HdVisual.StopCompare();
            if (HdPack.Installed && HdPack.Level == lv && HdDownload.InstalledLevel == lv && !HdDownload.UpdateAvailable)
            {
                s_Pick = null;
                Enable();
                return;
            }
            s_Pick = lv;
        }

        /// <summary>
        /// HD is never turned on under the Classic tier; the tier is raised to High first.
        /// </summary>
        static void Enable()
        {
            if (GraphicsTier.Current == GfxTier.Classic) GraphicsTier.Set(GfxTier.High, true);
            HdVisual.Set(true);
        }
    }
}
