// Stand-in for UnityEngine.Screen (Unity engine): the window size, set by the host (default 1920x1080).
namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
