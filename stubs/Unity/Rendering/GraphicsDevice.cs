// Stand-in for the graphics device behind SystemInfo, Screen and GraphicsSettings (Unity engine): values the host may set; no GPU is attached.
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// What the stand-in device reports; a test may change these, Player.Reset restores them.
    /// </summary>
    public static class GraphicsDevice
    {
        public static bool supportsComputeShaders = true;
        public static int graphicsMemorySize = 4096;

        static GraphicsDevice()
        {
            Player.ResetHooks += Reset;
        }

        static void Reset()
        {
            supportsComputeShaders = true;
            graphicsMemorySize = 4096;
        }
    }
}

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static bool supportsComputeShaders => StandIn.GraphicsDevice.supportsComputeShaders;

        /// <summary>Graphics memory in megabytes.</summary>
        public static int graphicsMemorySize => StandIn.GraphicsDevice.graphicsMemorySize;

        /// <summary>The stand-in device supports every format for every use.</summary>
        public static GraphicsFormat GetCompatibleFormat(GraphicsFormat format, FormatUsage usage) => format;
    }

}

namespace UnityEngine.Rendering
{
    public class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        /// <summary>No scriptable render pipeline: the built-in pipeline is in use.</summary>
        public static RenderPipelineAsset defaultRenderPipeline => null;
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 8,
        R8G8B8A8_UNorm = 4,
        B8G8R8A8_SRGB = 57,
        B8G8R8A8_UNorm = 58,
        R32_SFloat = 49,
        R32G32B32A32_SFloat = 52
    }

    public enum FormatUsage
    {
        Sample = 0,
        Linear = 1,
        Sparse = 2,
        Render = 3,
        Blend = 4,
        GetPixels = 5,
        SetPixels = 6,
        SetPixels32 = 7,
        ReadPixels = 8,
        LoadStore = 9,
        MSAA2x = 10
    }
}
