// Stand-in for Unity's Font and CharacterInfo (not the engine): glyph metrics are made up but deterministic per
// character and size, and glyphs get cells in a made-up font texture.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
        public Vector2 uvBottomLeft { get; set; }
        public Vector2 uvBottomRight { get; set; }
        public Vector2 uvTopLeft { get; set; }
        public Vector2 uvTopRight { get; set; }
    }

    public sealed class Font : Object
    {
        // The font texture has Grid x Grid cells; when they run out the texture is rebuilt.
        const int Grid = 64;
        const int TextureSize = 1024;

        readonly Dictionary<(char, int, FontStyle), int> m_Cells = new Dictionary<(char, int, FontStyle), int>();
        Material m_Material;

        public static event Action<Font> textureRebuilt;

        public Font() : this("") { }
        public Font(string name) { this.name = name; }

        /// <summary>
        /// Fixed true here; in Unity it is false for a font imported with a static character set.
        /// </summary>
        public bool dynamic => true;
        public int fontSize { get; set; } = 16;
        /// <summary>
        /// Derived from fontSize here; Unity reads the line height from the font's own data.
        /// </summary>
        public int lineHeight => (int)Math.Round(fontSize * 1.15);

        public Material material
        {
            get
            {
                if (m_Material is null)
                {
                    m_Material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
                    // This texture stays blank: glyphs are only given cells, never rasterised into
                    // it as Unity does.
                    m_Material.mainTexture = new Texture2D(TextureSize, TextureSize, TextureFormat.Alpha8, false) { name = "Font Texture" };
                }
                return m_Material;
            }
            set => m_Material = value;
        }

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (characters == null) return;
            if (size <= 0) size = fontSize;
            bool rebuilt = false;
            foreach (char c in characters)
            {
                var key = (c, size, style);
                if (m_Cells.ContainsKey(key)) continue;
                if (m_Cells.Count >= Grid * Grid)
                {
                    m_Cells.Clear();
                    foreach (char d in characters) m_Cells.TryAdd((d, size, style), m_Cells.Count);
                    rebuilt = true;
                    break;
                }
                m_Cells.Add(key, m_Cells.Count);
            }
            if (rebuilt) textureRebuilt?.Invoke(this);
        }

        // False (and an empty info) for a glyph that was not requested at this size and style.
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (size <= 0) size = fontSize;
            if (!m_Cells.TryGetValue((ch, size, style), out int cell))
            {
                info = default;
                return false;
            }
            int advance = ch < 0x1100 ? (int)Math.Round(size * 0.6) : size;
            bool blank = char.IsWhiteSpace(ch);
            float u = (cell % Grid) / (float)Grid, v = (cell / Grid) / (float)Grid, d = 1f / Grid;
            info = new CharacterInfo
            {
                index = ch, size = size, style = style, advance = advance,
                minX = 0, maxX = blank ? 0 : advance,
                minY = blank ? 0 : -(int)Math.Round(size * 0.2), maxY = blank ? 0 : (int)Math.Round(size * 0.8),
                uvBottomLeft = new Vector2(u, v), uvBottomRight = new Vector2(u + d, v),
                uvTopLeft = new Vector2(u, v + d), uvTopRight = new Vector2(u + d, v + d)
            };
            return true;
        }
    }
}
