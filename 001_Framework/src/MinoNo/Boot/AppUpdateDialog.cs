/*
 * Draws an update prompt from an AppUpdateCheck, centred and scaled to the screen height, with
 * Update and Leave buttons. Update logs check.url in a dry run, or logs and opens it otherwise,
 * and both buttons then call MinoNoBoot.Quit(0). PressUpdate runs the same URL step without
 * quitting. Nothing is drawn until check is assigned.
 */
namespace MinoNo.Boot
{
    using UnityEngine;

    /// <summary>
    /// Dialogo nativo de atualizacao da versao.
    /// </summary>
    public sealed class AppUpdateDialog : MonoBehaviour
    {
        public AppUpdateCheck check;
        public bool dryRun;

        private GUIStyle m_Title;
        private GUIStyle m_Text;
        private GUIStyle m_Button;

        private void OnGUI()
        {
            if (check == null)
            {
                return;
            }
            // The scale is height over 720, but never below 1: a 1080 px screen gives 1.5, so the
            // panel is 840 by 390 and the title font is 42, while a 600 px screen still gives 1.
            float s = Mathf.Max(1, Screen.height / 720f);
            // The three styles are built together on the first drawn frame, because GUI.skin is
            // only usable inside OnGUI, so their font sizes keep that frame's scale.
            if (m_Title == null)
            {
                m_Title = new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.RoundToInt(28 * s),
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                };
                m_Text = new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.RoundToInt(20 * s),
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true,
                };
                m_Button = new GUIStyle(GUI.skin.button)
                {
                    fontSize = Mathf.RoundToInt(20 * s),
                };
            }
            float w = 560 * s;
            float h = 260 * s;
            var panel = new Rect((Screen.width - w) / 2, (Screen.height - h) / 2, w, h);
            GUI.Box(panel, GUIContent.none);
            GUI.Label(new Rect(panel.x, panel.y + 20 * s, w, 40 * s),
                "Software Update", m_Title);
            GUI.Label(new Rect(panel.x + 20 * s, panel.y + 70 * s, w - 40 * s, 80 * s),
                "New version detected. Update now?", m_Text);
            // Update sits 60s from the left edge and Leave sits at w minus 240s, so each 180s
            // button leaves a 60s margin on its side.
            if (GUI.Button(new Rect(panel.x + 60 * s, panel.y + h - 80 * s, 180 * s, 50 * s), "Update", m_Button))
            {
                if (dryRun)
                {
                    BootLog.Write("prod", "DryRun: abriria " + check.url);
                }
                else
                {
                    BootLog.Write("boot", "atualizacao: abre " + check.url);
                    Application.OpenURL(check.url);
                }
                // Quit runs after a dry run too, so the dry-run path also ends the game.
                MinoNoBoot.Quit(0);
            }
            if (GUI.Button(new Rect(panel.x + w - 240 * s, panel.y + h - 80 * s, 180 * s, 50 * s), "Leave", m_Button))
            {
                BootLog.Write("boot", "atualizacao: Leave (fecha o jogo, como o original)");
                MinoNoBoot.Quit(0);
            }
        }

        /// <summary>
        /// Acao programatica do botao Update, sem passar pelo clique do OnGUI
        /// (nao fecha o jogo).
        /// </summary>
        public void PressUpdate()
        {
            // check must be set here, since it is dereferenced without the null guard OnGUI has.
            if (dryRun)
            {
                BootLog.Write("prod", "DryRun: abriria " + check.url);
                return;
            }
            BootLog.Write("boot", "atualizacao: abre " + check.url);
            Application.OpenURL(check.url);
        }
    }
}
