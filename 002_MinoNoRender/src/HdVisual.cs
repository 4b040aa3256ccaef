using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MinoNo.Render
{
    /// <summary>
    /// O botao HD do jogador: liga e desliga o HD do pacote montado (texturas, relevo, brilho,
    /// escala 1,0 e nitidez), guarda a escolha e faz a comparacao que alterna HD e Classico na
    /// tela. Quem troca as texturas e o HdPack, avisado pelo evento Changed.
    /// </summary>
    public static class HdVisual
    {
        public const string PrefsKey = "MinoNo.HdOn";
        /// <summary>
        /// While comparing, the picture flips between HD and the original this often.
        /// </summary>
        const float CompareSeconds = 3f;
        const float ToastSeconds = 2.5f;

        static bool s_Enabled;
        static bool s_BeforeCompare;
        static float s_NextFlip;
        static bool s_ScaleForced;
        static float s_GameScale = 1f;

        /// <summary>Escolha do jogador (ou o lado mostrado agora, durante a comparacao).</summary>
        public static bool On { get; private set; }
        /// <summary>Ha pacote HD montado (no Classico ele fica sem efeito).</summary>
        public static bool Available => HdPack.Installed;
        /// <summary>HD desenhado agora: pacote valendo neste nivel grafico e botao ligado.</summary>
        public static bool Effective => HdPack.Active && On;
        public static bool Comparing { get; private set; }
        public static string Toast { get; private set; }
        public static float ToastUntil { get; private set; }

        /// <summary>
        /// The game's own render scale: the value the URP asset had before HD forced 1.0.
        /// </summary>
        public static float GameRenderScale => s_ScaleForced ? s_GameScale : GraphicsTier.RenderScale;

        /// <summary>
        /// HD textures are sampled with HdPack.MipBiasOn; a negative bias picks sharper mips.
        /// </summary>
        public static bool SharpenActive => Effective && HdPack.MipBiasOn < 0f;

        public static event Action<bool> Changed;

        // Chamado a cada parte montada; so a primeira le a escolha salva (ligado por padrao).
        public static void Enable()
        {
            if (s_Enabled) return;
            s_Enabled = true;
            On = PlayerPrefs.GetInt(PrefsKey, 1) != 0;
            GraphicsTier.Changed += t => { if (!HdPack.Active) StopCompare(); ApplyScale(); };
            ApplyScale();
        }

        public static void Set(bool on)
        {
            PlayerPrefs.SetInt(PrefsKey, on ? 1 : 0);
            PlayerPrefs.Save();
            Toast = GfxText.T(on ? "toast_on" : "toast_off");
            ToastUntil = Time.unscaledTime + ToastSeconds;
            Show(on);
        }

        public static void Toggle() { Set(!On); }

        public static void ToggleCompare()
        {
            if (Comparing) { StopCompare(); return; }
            // Sem pacote valendo (ou no Classico) nao ha o que comparar.
            if (!HdPack.Active) return;
            Comparing = true;
            s_BeforeCompare = On;
            s_NextFlip = Time.unscaledTime + CompareSeconds;
        }

        /// <summary>
        /// The saved choice comes back; nothing is written to PlayerPrefs by the comparison.
        /// </summary>
        public static void StopCompare()
        {
            if (!Comparing) return;
            Comparing = false;
            if (On != s_BeforeCompare) Show(s_BeforeCompare);
        }

        // Uma vez por quadro (GfxStats.Update).
        public static void Tick()
        {
            if (!Comparing || Time.unscaledTime < s_NextFlip) return;
            s_NextFlip = Time.unscaledTime + CompareSeconds;
            Show(!On);
        }

        static void Show(bool on)
        {
            On = on;
            ApplyScale();
            if (Changed != null) Changed(on);
        }

        // Com HD valendo a escala de render vai a 1,0; ao sair volta a do jogo.
        static void ApplyScale()
        {
            var urp = (GraphicsSettings.currentRenderPipeline ?? GraphicsSettings.defaultRenderPipeline) as UniversalRenderPipelineAsset;
            if (urp == null) return;
            if (Effective)
            {
                if (!s_ScaleForced) { s_GameScale = urp.renderScale; s_ScaleForced = true; }
                urp.renderScale = 1f;
            }
            else if (s_ScaleForced)
            {
                urp.renderScale = s_GameScale;
                s_ScaleForced = false;
            }
        }
    }
}
