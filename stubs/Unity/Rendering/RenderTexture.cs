// Stand-in for UnityEngine.RenderTexture (Unity engine): plain holder of its description; Create allocates nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class RenderTexture : Texture
    {
        public int depth;
        public RenderTextureFormat format;
        public TextureDimension dimension = TextureDimension.Tex2D;
        public int volumeDepth = 1;
        public bool enableRandomWrite;
        bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        public bool Create() { created = true; return true; }
        public bool IsCreated() => created;
        public void DiscardContents() { }
        public void Release() { created = false; }
    }
}
