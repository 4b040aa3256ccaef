using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MinoNo.Render
{
    /// <summary>
    /// Perfil grafico por target.
    /// </summary>
    public enum GfxTier
    {
        /// <summary>target WebGL/Android classico.</summary>
        Classic = 0,
        /// <summary>alto.</summary>
        High = 1,
        /// <summary>RE/PC.</summary>
        Ultra = 2,
    }

    /// <summary>
    /// O que fazer com materiais cujo shader nao tem port: manter o material original, usar o
    /// substituto sem luz, ou esconder.
    /// </summary>
    public enum UnportedPolicy
    {
        /// <summary>
        /// Unity saves enum fields by their number, so renumbering these would change settings that
        /// are already saved.
        /// </summary>
        Keep = 0,
        Fallback = 1,
        Hide = 2,
    }
}
