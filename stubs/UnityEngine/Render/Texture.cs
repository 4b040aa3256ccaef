// Stand-in for Unity's textures (not the engine): sizes, formats and sampler settings are kept; Texture2D keeps
// its pixels (top mip) and writes real PNGs.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27, ETC_RGB4 = 34, EAC_R = 41, EAC_RG = 43, ETC2_RGB = 45, ETC2_RGBA1 = 46,
        ETC2_RGBA8 = 47, ASTC_4x4 = 48, ASTC_5x5 = 49, ASTC_6x6 = 50, ASTC_8x8 = 51, ASTC_10x10 = 52, ASTC_12x12 = 53,
        RG16 = 62, R8 = 63
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;

        public int width => m_Width;
        public int height => m_Height;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount { get; protected set; } = 1;

        /// <summary>
        /// Does nothing in this stub; in Unity it sets the forced minimum and global maximum
        /// anisotropic levels used by textures.
        /// </summary>
        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) { }

        internal static int MipCount(int w, int h)
        {
            int n = 1, s = Math.Max(w, h);
            while (s > 1) { s >>= 1; n++; }
            return n;
        }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D size must not be negative");
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            mipmapCount = mipCount < 0 ? MipCount(width, height) : Math.Max(1, mipCount);
            m_Pixels = new Color32[width * height];
            name = "";
        }

        public TextureFormat format { get; private set; }

        internal override void AfterClone()
        {
            m_Pixels = (Color32[])m_Pixels.Clone();
        }

        public Color GetPixel(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0) return default;
            // Always clamps here, whatever wrapModeU and wrapModeV say; Unity's GetPixel clamps or
            // repeats out-of-range coordinates by the texture's wrap mode.
            x = Math.Clamp(x, 0, m_Width - 1);
            y = Math.Clamp(y, 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if ((uint)x >= (uint)m_Width || (uint)y >= (uint)m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }

        public Color[] GetPixels()
        {
            var a = new Color[m_Pixels.Length];
            for (int i = 0; i < a.Length; i++) a[i] = m_Pixels[i];
            return a;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = colors[i];
        }

        // As in the engine, the data must cover every mip level. The top mip of an uncompressed 8-bit format is read
        // into the pixels.
        public void LoadRawTextureData(byte[] data)
        {
            long need = 0;
            for (int m = 0; m < mipmapCount; m++) need += GraphicsFormatUtility.ComputeMipmapSize(Math.Max(1, m_Width >> m), Math.Max(1, m_Height >> m), format);
            if (data.Length < need) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            int bpp = format switch
            {
                TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 => 4,
                TextureFormat.RGB24 => 3,
                TextureFormat.Alpha8 or TextureFormat.R8 => 1,
                _ => 0
            };
            // For any other format the pixels stay as they were, so GetPixel, GetPixels and
            // EncodeToPNG see none of the loaded data, while Unity reads back what was loaded.
            if (bpp == 0 || data.Length < m_Pixels.Length * bpp) return;
            for (int i = 0; i < m_Pixels.Length; i++)
            {
                int o = i * bpp;
                m_Pixels[i] = format switch
                {
                    TextureFormat.RGBA32 => new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]),
                    TextureFormat.ARGB32 => new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]),
                    TextureFormat.BGRA32 => new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]),
                    TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    TextureFormat.Alpha8 => new Color32(255, 255, 255, data[o]),
                    _ => new Color32(data[o], 0, 0, 255),
                };
            }
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Empty here: pixels set earlier are already what GetPixel and EncodeToPNG read, whereas
        /// Unity uploads them to the GPU on Apply and, with makeNoLongerReadable, drops the CPU
        /// copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public byte[] EncodeToPNG() => Png.Encode(m_Pixels, m_Width, m_Height);
    }

    public sealed class Texture2DArray : Texture
    {
        readonly byte[][] m_Data;

        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags, int mipCount)
        {
            m_Width = width; m_Height = height; this.depth = depth;
            graphicsFormat = format;
            mipmapCount = Math.Max(1, mipCount);
            m_Data = new byte[depth * mipmapCount][];
            name = "";
        }

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, int mipCount, bool linear)
            : this(width, height, depth, GraphicsFormat.None, TextureCreationFlags.None, mipCount)
        {
            format = textureFormat;
        }

        public int depth { get; }
        public TextureFormat format { get; }
        public GraphicsFormat graphicsFormat { get; }

        // Keeps the bytes of one mip of one element, sized for this array's format.
        public void SetPixelData(byte[] data, int mipLevel, int element, int sourceDataStartIndex = 0)
        {
            int w = Math.Max(1, m_Width >> mipLevel), h = Math.Max(1, m_Height >> mipLevel);
            long size = graphicsFormat != GraphicsFormat.None ? GraphicsFormatUtility.ComputeMipmapSize(w, h, graphicsFormat)
                : GraphicsFormatUtility.ComputeMipmapSize(w, h, format);
            size = Math.Min(size, data.Length - sourceDataStartIndex);
            var part = new byte[size];
            Buffer.BlockCopy(data, sourceDataStartIndex, part, 0, (int)size);
            m_Data[element * mipmapCount + mipLevel] = part;
        }

        /// <summary>
        /// Empty here; in Unity it uploads the data given to SetPixelData to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            m_Width = width; m_Height = height; this.depth = depth;
            name = "";
        }

        public int depth { get; set; }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name
            };
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8G8B8A8_SRGB = 4, R8G8B8A8_UNorm = 8, RGBA_DXT1_SRGB = 96, RGBA_DXT1_UNorm = 97, RGBA_DXT5_SRGB = 100,
        RGBA_DXT5_UNorm = 101, RGBA_ETC2_SRGB = 123, RGBA_ETC2_UNorm = 124,
        RGBA_ASTC4X4_SRGB = 129, RGBA_ASTC4X4_UNorm = 130, RGBA_ASTC5X5_SRGB = 131, RGBA_ASTC5X5_UNorm = 132,
        RGBA_ASTC6X6_SRGB = 133, RGBA_ASTC6X6_UNorm = 134, RGBA_ASTC8X8_SRGB = 135, RGBA_ASTC8X8_UNorm = 136
    }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1 }

    public static class GraphicsFormatUtility
    {
        // Bytes of one mip level: block formats by their block size, anything else at 4 bytes per pixel.
        public static uint ComputeMipmapSize(int width, int height, GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.RGBA_DXT1_SRGB: case GraphicsFormat.RGBA_DXT1_UNorm: return Blocks(width, height, 4, 8);
                case GraphicsFormat.RGBA_DXT5_SRGB: case GraphicsFormat.RGBA_DXT5_UNorm:
                case GraphicsFormat.RGBA_ETC2_SRGB: case GraphicsFormat.RGBA_ETC2_UNorm: return Blocks(width, height, 4, 16);
                case GraphicsFormat.RGBA_ASTC4X4_SRGB: case GraphicsFormat.RGBA_ASTC4X4_UNorm: return Blocks(width, height, 4, 16);
                case GraphicsFormat.RGBA_ASTC5X5_SRGB: case GraphicsFormat.RGBA_ASTC5X5_UNorm: return Blocks(width, height, 5, 16);
                case GraphicsFormat.RGBA_ASTC6X6_SRGB: case GraphicsFormat.RGBA_ASTC6X6_UNorm: return Blocks(width, height, 6, 16);
                case GraphicsFormat.RGBA_ASTC8X8_SRGB: case GraphicsFormat.RGBA_ASTC8X8_UNorm: return Blocks(width, height, 8, 16);
                default: return (uint)(width * height * 4);
            }
        }

        internal static uint ComputeMipmapSize(int width, int height, TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.DXT1: return Blocks(width, height, 4, 8);
                case TextureFormat.DXT5: case TextureFormat.ETC2_RGBA8: case TextureFormat.ASTC_4x4: return Blocks(width, height, 4, 16);
                case TextureFormat.ASTC_5x5: return Blocks(width, height, 5, 16);
                case TextureFormat.ASTC_6x6: return Blocks(width, height, 6, 16);
                case TextureFormat.ASTC_8x8: return Blocks(width, height, 8, 16);
                case TextureFormat.RGB24: return (uint)(width * height * 3);
                case TextureFormat.Alpha8: case TextureFormat.R8: return (uint)(width * height);
                // Half, float and 16-bit formats also count 4 bytes a pixel here, so
                // LoadRawTextureData may ask for more or less data than Unity, which sizes each
                // format by its real texel size.
                default: return (uint)(width * height * 4);
            }
        }

        static uint Blocks(int w, int h, int block, int bytes) => (uint)(((w + block - 1) / block) * ((h + block - 1) / block) * bytes);
    }
}
