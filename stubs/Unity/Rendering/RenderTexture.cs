// Stand-in for UnityEngine.RenderTexture (Unity engine): plain holder of its description (also from a descriptor) and of RGBA pixels
// in memory for readback; Create allocates nothing.
using System;
using UnityEngine.Experimental.Rendering;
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

        /// <summary>
        /// The readWrite argument is ignored in this stub, while Unity uses it to choose sRGB or
        /// linear colour conversion.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        public bool Create() { created = true; return true; }
        public bool IsCreated() => created;
        public void DiscardContents() { }
        /// <summary>
        /// Only the created flag is cleared; Pixels keep their bytes, while Unity frees the
        /// texture's memory.
        /// </summary>
        public void Release() { created = false; }

        public static RenderTexture active { get; set; }
        public Experimental.Rendering.GraphicsFormat graphicsFormat;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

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

        /// <summary>
        /// Empty here, since only the base level's pixels are kept.
        /// </summary>
        public void GenerateMips() { }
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
}
