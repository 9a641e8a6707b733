// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture, TextureFormat, FilterMode and
// TextureWrapMode (the engine is not here): there is no graphics device, so a texture is a blank image of
// its size. LoadRawTextureData checks that the data covers the size in its format (nothing draws it, so it
// is not kept); ReadPixels copies from a render target that nothing drew into, so the image stays blank;
// EncodeToPNG/EncodeToJPG write a real file of the texture's size (transparent or black, see ImageFiles.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The byte values are the engine's: packages store them as bytes (AssetBundleManager.LoadTexture).
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        ETC_RGB4 = 34,
        ETC2_RGB = 45,
        ETC2_RGBA1 = 46,
        ETC2_RGBA8 = 47,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public partial class Texture : Object
    {
        protected int mWidth, mHeight;

        public int width
        {
            get { return mWidth; }
        }

        public int height
        {
            get { return mHeight; }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public partial class Texture2D : Texture
    {
        /// <summary>Largest side accepted (SystemInfo.maxTextureSize).</summary>
        internal const int MaxSize = 16384;

        readonly TextureFormat format;
        readonly bool mipChain;
        bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0 || width > MaxSize || height > MaxSize)
                throw new ArgumentException("Texture2D size " + width + "x" + height + " is out of range");
            mWidth = width;
            mHeight = height;
            format = textureFormat;
            this.mipChain = mipChain;
        }

        /// <summary>Takes raw pixel data in the texture's format; too little for the size (and mipmaps) is an
        /// error, as in the engine.</summary>
        public void LoadRawTextureData(IntPtr data, int size)
        {
            CheckReadable();
            if (data == IntPtr.Zero || size < 0)
                throw new ArgumentException("LoadRawTextureData: no data");
            long need = 0;
            for (int w = mWidth, h = mHeight; ; w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
            {
                need += LevelSize(w, h);
                if (!mipChain || (w == 1 && h == 1))
                    break;
            }
            if (size < need)
                throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
        }

        /// <summary>Copies a rectangle of RenderTexture.active (or the screen) into the texture at (destX,
        /// destY). Nothing is ever drawn, so the copied pixels are blank; bounds are checked as the engine
        /// does.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            int srcW = from != null ? from.width : Screen.width;
            int srcH = from != null ? from.height : Screen.height;
            if (source.x < 0 || source.y < 0 || source.xMax > srcW || source.yMax > srcH
                || destX < 0 || destY < 0 || destX + (int)source.width > mWidth || destY + (int)source.height > mHeight)
            {
                Debug.LogError("Trying to read pixel out of bounds");
            }
        }

        public void Apply()
        {
            Apply(true, false);
        }

        /// <summary>Uploads nothing (no device); after makeNoLongerReadable the texture can no longer be read,
        /// written or encoded, as in the engine.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable)
                readable = false;
        }

        /// <summary>A PNG of the texture's size: RGBA for formats with alpha, else RGB.</summary>
        public byte[] EncodeToPNG()
        {
            CheckReadable();
            return ImageFiles.EncodePng(mWidth, mHeight, HasAlpha(format));
        }

        /// <summary>A baseline JPEG of the texture's size (a blank image is black at any quality).</summary>
        public byte[] EncodeToJPG(int quality)
        {
            CheckReadable();
            return ImageFiles.EncodeJpg(mWidth, mHeight);
        }

        void CheckReadable()
        {
            if (!readable)
                throw new InvalidOperationException("Texture '" + name + "' is not readable (Apply(..., true) was called)");
        }

        /// <summary>Bytes of one w x h level: pixels times their size, or 4x4 blocks of 8 or 16 bytes.</summary>
        long LevelSize(int w, int h)
        {
            long blocks = (long)((w + 3) / 4) * ((h + 3) / 4);
            switch (format)
            {
                case TextureFormat.Alpha8: return (long)w * h;
                case TextureFormat.RGB24: return 3L * w * h;
                case TextureFormat.RGB565: case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: return 2L * w * h;
                case TextureFormat.DXT1: case TextureFormat.ETC_RGB4: case TextureFormat.ETC2_RGB: case TextureFormat.ETC2_RGBA1: return 8 * blocks;
                case TextureFormat.DXT5: case TextureFormat.ETC2_RGBA8: return 16 * blocks;
                default: return 4L * w * h;
            }
        }

        static bool HasAlpha(TextureFormat f)
        {
            return f != TextureFormat.RGB24 && f != TextureFormat.RGB565 && f != TextureFormat.DXT1
                && f != TextureFormat.ETC_RGB4 && f != TextureFormat.ETC2_RGB;
        }
    }

    public partial class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        RenderTexture(int width, int height, int depth)
        {
            mWidth = width;
            mHeight = height;
            this.depth = depth;
        }

        public int depth { get; private set; }

        /// <summary>The render target ReadPixels copies from; null is the screen.</summary>
        public static RenderTexture active { get; set; }

        /// <summary>A pooled render texture of that size and depth: a released one is reused.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                RenderTexture rt = pool[i];
                if (rt.mWidth == width && rt.mHeight == height && rt.depth == depthBuffer)
                {
                    pool.RemoveAt(i);
                    return rt;
                }
            }
            return new RenderTexture(width, height, depthBuffer) { name = "TempBuffer " + width + "x" + height };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !pool.Contains(temp))
                pool.Add(temp);
        }
    }
}
