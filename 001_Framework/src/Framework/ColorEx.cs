using UnityEngine;

namespace Framework
{
    public static class ColorEx
    {
        /// <summary>Cor de um inteiro 0xRRGGBBAA (ex.: 0xFF0000FF e vermelho opaco).</summary>
        public static Color IntToColor(int color)
        {
            uint c = (uint)color;
            return new Color32((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c);
        }
    }
}
