// Stand-in for UnityEngine.Texture2D (Unity engine): LoadImage decodes PNG/JPEG with StbImageSharp and keeps the RGBA pixels (row 0
// at the bottom) for pixel access, ReadPixels and EncodeToJPG (StbImageWriteSharp); no GPU upload.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        readonly bool mipChain;
        public TextureFormat format { get; private set; }
        internal byte[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            this.mipChain = mipChain;
        }

        public override int mipmapCount => mipChain ? (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) + 1 : 1;

        // Replaces size and pixels by the decoded image; false (texture unchanged) for data that is no image.
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                width = image.Width;
                height = image.Height;
                // Unity keeps texture rows bottom first; the decoder gives them top first.
                pixels = FlipRows(image.Data, image.Width, image.Height);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>RGBA rows in the other order (bottom first to top first, or back).</summary>
        internal static byte[] FlipRows(byte[] rgba, int width, int height)
        {
            int row = width * 4;
            byte[] flipped = new byte[rgba.Length];
            for (int y = 0; y < height; y++)
                Buffer.BlockCopy(rgba, (height - 1 - y) * row, flipped, y * row, row);
            return flipped;
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public Texture2D(int width, int height, Experimental.Rendering.GraphicsFormat format, int mipCount, Experimental.Rendering.TextureCreationFlags flags) : this(width, height) { }

        public Color[] GetPixels() => new Color[width * height];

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

        /// <summary>The texture's pixels as a JPEG (StbImageWriteSharp); rows are written top first.</summary>
        public byte[] EncodeToJPG(int quality = 75)
        {
            byte[] topFirst = FlipRows(Pixels, width, height);
            using var stream = new System.IO.MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(topFirst, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }
    }
}
