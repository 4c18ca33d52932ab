// Stand-in for UnityEngine.SystemInfo, DeviceType and FormatUsage (Unity engine): no compute-capable GPU attached, 4096 MB reported
// graphics memory, every format taken; the device kind the host sets (desktop by default).
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static bool supportsComputeShaders => false;
        public static int graphicsMemorySize => 4096;

        public static GraphicsFormat GetCompatibleFormat(GraphicsFormat format, FormatUsage usage) => format;

        public static DeviceType deviceType { get; set; } = DeviceType.Desktop;
    }

    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }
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
