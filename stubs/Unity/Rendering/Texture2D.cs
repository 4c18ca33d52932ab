// Stand-in for UnityEngine.Texture2D (Unity engine): LoadImage decodes PNG/JPEG with StbImageSharp and keeps the RGBA pixels; no GPU upload.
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
    }
}
