// Stand-in for UnityEngine.SystemInfo.GetCompatibleFormat, GraphicsSettings.defaultRenderPipeline and FormatUsage (Unity engine), members used by 002/005: the stand-in device takes every format; built-in pipeline.
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static GraphicsFormat GetCompatibleFormat(GraphicsFormat format, FormatUsage usage) => format;
    }
}

namespace UnityEngine.Rendering
{
    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline => null;
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum FormatUsage
    {
        Sample = 0,
        Linear = 1,
        Render = 3,
        Blend = 4,
        GetPixels = 5,
        SetPixels = 6,
        SetPixels32 = 7,
        ReadPixels = 8,
        LoadStore = 9
    }
}
