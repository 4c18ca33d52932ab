// Stand-in for UnityEngine.Texture2D and ImageConversion.LoadImage (Unity engine): LoadImage decodes PNG/JPEG with StbImageSharp and
// takes the image's size and RGBA pixels; no GPU upload.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        internal byte[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }

        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Replaces size and pixels by the decoded image; false (texture unchanged) for data that is no image.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                width = image.Width;
                height = image.Height;
                pixels = image.Data;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
