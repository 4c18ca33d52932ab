// Stand-in for UnityEngine.Rendering.AsyncGPUReadback, GraphicsFormat and TextureCreationFlags (Unity engine):
// nothing is rendered, so a readback returns blank (all zero) pixels.
using Unity.Collections;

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
