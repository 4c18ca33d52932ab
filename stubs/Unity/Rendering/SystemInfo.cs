// Stand-in for UnityEngine.SystemInfo (Unity engine): no compute-capable GPU attached, 4096 MB reported graphics memory.
namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static bool supportsComputeShaders => false;
        public static int graphicsMemorySize => 4096;
    }
}
