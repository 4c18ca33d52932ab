// Stand-in for UnityEngine.Texture2D pixel access, RenderTexture (descriptor, pixels) and Graphics.CopyTexture (Unity engine), members used by 002/005: RGBA32 pixels in memory, row 0 at the bottom; nothing is drawn.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public partial class Texture2D
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        internal byte[] Pixels => pixels ??= new byte[width * height * 4];

        /// <summary>Raw RGBA32 bytes of the base level, bottom row first.</summary>
        public void SetPixelData(byte[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            if (mipLevel != 0) return;
            if (data.Length - sourceDataStartIndex < Pixels.Length)
                throw new ArgumentException("Texture2D.SetPixelData: not enough data for the texture size.");
            Buffer.BlockCopy(data, sourceDataStartIndex, Pixels, 0, Pixels.Length);
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = null;
            return true;
        }

        public Color GetPixel(int x, int y)
        {
            int i = (y * width + x) * 4;
            return new Color32(Pixels[i], Pixels[i + 1], Pixels[i + 2], Pixels[i + 3]);
        }

        /// <summary>
        /// Copies a region of RenderTexture.active into this texture at (destX, destY). Nothing is
        /// rendered here, so a render target no one wrote pixels into reads blank.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null)
            {
                for (int row = 0; row < (int)source.height; row++)
                    Array.Clear(Pixels, ((destY + row) * width + destX) * 4, (int)source.width * 4);
                return;
            }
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
        }
    }

    public partial class RenderTexture
    {
        public bool useMipMap;
        public bool autoGenerateMips = true;
        int mipLevels = 1;
        byte[] pixels;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            width = desc.width;
            height = desc.height;
            depth = desc.depthBufferBits;
            graphicsFormat = desc.graphicsFormat;
            useMipMap = desc.useMipMap;
            autoGenerateMips = desc.autoGenerateMips;
            enableRandomWrite = desc.enableRandomWrite;
            mipLevels = !desc.useMipMap ? 1 : desc.mipCount > 0 ? desc.mipCount : (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) + 1;
        }

        public override int mipmapCount => mipLevels;

        /// <summary>Pixels of the base level, cleared to zero on first use; mip levels are not kept.</summary>
        internal byte[] Pixels => pixels ??= new byte[width * height * 4];

        public void GenerateMips() { }
    }

    public static partial class Graphics
    {
        /// <summary>Copies a region of the base level between textures; other mip levels are not kept.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
                                       Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (srcX < 0 || srcY < 0 || srcX + srcWidth > src.width || srcY + srcHeight > src.height
                || dstX < 0 || dstY < 0 || dstX + srcWidth > dst.width || dstY + srcHeight > dst.height)
                throw new ArgumentException("Graphics.CopyTexture: region is outside the texture.");
            if (srcMip != 0 || dstMip != 0) return;
            byte[] from = PixelsOf(src), to = PixelsOf(dst);
            for (int row = 0; row < srcHeight; row++)
                Buffer.BlockCopy(from, ((srcY + row) * src.width + srcX) * 4, to, ((dstY + row) * dst.width + dstX) * 4, srcWidth * 4);
        }

        static byte[] PixelsOf(Texture texture) => texture switch
        {
            Texture2D t => t.Pixels,
            RenderTexture r => r.Pixels,
            _ => throw new ArgumentException("Graphics.CopyTexture: texture holds no pixels.")
        };
    }
}
