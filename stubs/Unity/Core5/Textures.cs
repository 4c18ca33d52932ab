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

    public partial class Material
    {
        /// <summary>Blank material for Resources placeholders (art is a blank object of the requested type).</summary>
        internal Material() : this((Shader)null) { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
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
