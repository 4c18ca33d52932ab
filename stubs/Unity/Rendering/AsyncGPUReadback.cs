// Stand-in for UnityEngine.Texture2D/RenderTexture, quality settings and GPU readback (Unity engine): holders; nothing is rendered,
// so a readback returns blank (all zero) pixels.
using Unity.Collections;

namespace UnityEngine
{
    [System.Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2 }

    public partial class Texture2D
    {
        public Texture2D(int width, int height, Experimental.Rendering.GraphicsFormat format, int mipCount, Experimental.Rendering.TextureCreationFlags flags) : this(width, height) { }

        public Color[] GetPixels() => new Color[width * height];
    }

    public partial class RenderTexture
    {
        public static RenderTexture active { get; set; }
        public Experimental.Rendering.GraphicsFormat graphicsFormat;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }
    }

    public partial class Material
    {
        /// <summary>Blank material for Resources placeholders (art is a blank object of the requested type).</summary>
        internal Material() : this((Shader)null) { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 4, R8G8B8A8_SRGB = 8, R32G32B32A32_SFloat = 52 }
    [System.Flags] public enum TextureCreationFlags { None = 0, MipChain = 1 }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal int width, height;
        public bool done => true;
        public bool hasError => false;
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new NativeArray<T>(width * height, Allocator.None);
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(RenderTexture src, int mipIndex, Experimental.Rendering.GraphicsFormat dstFormat) =>
            new AsyncGPUReadbackRequest { width = src.width, height = src.height };
    }
}
