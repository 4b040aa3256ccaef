using System;

namespace Framework
{
    /// <summary>
    /// One entry of EffectGrassParticle's serialized grassEffect list; nothing reads its content.
    /// </summary>
    [Serializable]
    public struct GrassEffectStruct
    {
    }
}
