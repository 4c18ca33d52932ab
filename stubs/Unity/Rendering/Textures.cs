// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture and Graphics.CopyTexture (Unity engine): textures hold RGBA32 pixels (row 0 at the bottom) in memory; nothing is drawn.
using System;
using UnityEngine.Experimental.Rendering;
using StbImageSharp;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public partial class Texture
    {
        public static bool allowThreadedTextureCreation = true;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RGBAFloat = 20 }

    public partial class Texture
    {
        internal int pixelWidth;
        internal int pixelHeight;
        internal int mipLevels = 1;

        /// <summary>Base level, 4 bytes per pixel, bottom row first.</summary>
        internal byte[] pixels = new byte[0];

        public virtual int width { get => pixelWidth; set => Resize(value, pixelHeight); }
        public virtual int height { get => pixelHeight; set => Resize(pixelWidth, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int mipmapCount => mipLevels;

        internal void Resize(int w, int h)
        {
            pixelWidth = Math.Max(0, w);
            pixelHeight = Math.Max(0, h);
            pixels = new byte[pixelWidth * pixelHeight * 4];
        }

        internal static int FullMipCount(int w, int h)
        {
            int count = 1, size = Math.Max(w, h);
            while (size > 1) { size >>= 1; count++; }
            return count;
        }

        internal Color32 PixelAt(int x, int y)
        {
            int i = (y * pixelWidth + x) * 4;
            return new Color32(pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]);
        }
    }

    public partial class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        readonly bool mipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            this.mipChain = mipChain;
            Resize(width, height);
            mipLevels = mipChain ? FullMipCount(width, height) : 1;
        }

        /// <summary>Decodes a PNG or JPEG (via StbImageSharp) and takes its size; false when it cannot be read.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(image.Width, image.Height);
            int row = image.Width * 4;
            for (int y = 0; y < image.Height; y++)
                Buffer.BlockCopy(image.Data, (image.Height - 1 - y) * row, pixels, y * row, row);
            format = TextureFormat.RGBA32;
            mipLevels = mipChain ? FullMipCount(image.Width, image.Height) : 1;
            return true;
        }

        /// <summary>Raw RGBA32 bytes of the base level, bottom row first.</summary>
        public void SetPixelData(byte[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            if (mipLevel != 0) return;
            if (data.Length - sourceDataStartIndex < pixels.Length)
                throw new ArgumentException("Texture2D.SetPixelData: not enough data for the texture size.");
            Buffer.BlockCopy(data, sourceDataStartIndex, pixels, 0, pixels.Length);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public bool Reinitialize(int width, int height)
        {
            Resize(width, height);
            mipLevels = mipChain ? FullMipCount(width, height) : 1;
            return true;
        }

        public Color GetPixel(int x, int y) => PixelAt(x, y);

        /// <summary>Copies a region of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) throw new InvalidOperationException("Texture2D.ReadPixels: no active render texture.");
            Graphics.CopyTexture(src, 0, 0, (int)source.x, (int)source.y, (int)source.width, (int)source.height, this, 0, 0, destX, destY);
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width;
        public int height;
        public GraphicsFormat graphicsFormat;
        public int depthBufferBits;
        public int mipCount;
        public bool useMipMap;
        public bool autoGenerateMips;
        public bool enableRandomWrite;
        public int volumeDepth;

        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            mipCount = -1;
            useMipMap = false;
            autoGenerateMips = true;
            enableRandomWrite = false;
            volumeDepth = 1;
        }

        public bool sRGB => graphicsFormat == GraphicsFormat.R8G8B8A8_SRGB || graphicsFormat == GraphicsFormat.B8G8R8A8_SRGB;
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth;
        public RenderTextureFormat format;
        public UnityEngine.Rendering.TextureDimension dimension = UnityEngine.Rendering.TextureDimension.Tex2D;
        public int volumeDepth = 1;

        RenderTextureDescriptor desc;
        bool created;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            this.desc = desc;
        }

        public RenderTexture(int width, int height, int depth)
            : this(new RenderTextureDescriptor(width, height, GraphicsFormat.R8G8B8A8_UNorm, depth)) { this.depth = depth; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        public void DiscardContents() { }

        public RenderTextureDescriptor descriptor => desc;
        public GraphicsFormat graphicsFormat { get => desc.graphicsFormat; set => desc.graphicsFormat = value; }
        public bool sRGB => desc.sRGB;
        public bool useMipMap { get => desc.useMipMap; set => desc.useMipMap = value; }
        public bool autoGenerateMips { get => desc.autoGenerateMips; set => desc.autoGenerateMips = value; }
        public bool enableRandomWrite { get => desc.enableRandomWrite; set => desc.enableRandomWrite = value; }
        public override int width { get => desc.width; set => desc.width = value; }
        public override int height { get => desc.height; set => desc.height = value; }

        /// <summary>Allocates the pixel memory (cleared to zero); also done on first use.</summary>
        public bool Create()
        {
            if (!created)
            {
                Resize(desc.width, desc.height);
                mipLevels = desc.useMipMap ? (desc.mipCount > 0 ? desc.mipCount : FullMipCount(desc.width, desc.height)) : 1;
                created = true;
            }
            return true;
        }

        public bool IsCreated() => created;

        public void Release()
        {
            created = false;
            pixels = new byte[0];
        }

        /// <summary>Mip levels are not kept by the stand-in; only the base level holds pixels.</summary>
        public void GenerateMips() { Create(); }

        internal void EnsureCreated() { if (!created) Create(); }
    }

    public static partial class Graphics
    {
        /// <summary>Copies a region of the base level; other mip levels are not kept by the stand-in.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
                                       Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            (src as RenderTexture)?.EnsureCreated();
            (dst as RenderTexture)?.EnsureCreated();
            if (srcX < 0 || srcY < 0 || srcX + srcWidth > src.pixelWidth || srcY + srcHeight > src.pixelHeight
                || dstX < 0 || dstY < 0 || dstX + srcWidth > dst.pixelWidth || dstY + srcHeight > dst.pixelHeight)
                throw new ArgumentException("Graphics.CopyTexture: region is outside the texture.");
            if (srcMip != 0 || dstMip != 0) return;
            for (int row = 0; row < srcHeight; row++)
            {
                Buffer.BlockCopy(src.pixels, ((srcY + row) * src.pixelWidth + srcX) * 4,
                                 dst.pixels, ((dstY + row) * dst.pixelWidth + dstX) * 4, srcWidth * 4);
            }
        }
    }
}
