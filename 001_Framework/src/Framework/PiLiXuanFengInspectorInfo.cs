namespace Framework
{
    /// <summary>
    /// One afterimage of EffectPiLiXuanFengWeapon: it replays the weapon's path delayTime seconds
    /// late, drawn with alpha 1 - passAlpha.
    /// </summary>
    [System.Serializable]
    public struct PiLiXuanFengInspectorInfo
    {
        public float delayTime;
        public float passAlpha;
    }
}
