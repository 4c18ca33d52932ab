// Stand-in for UnityEngine.Screen, Cursor and FullScreenMode (Unity engine): window values held for the host.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;

        // The host's window goes back to its default size when the player is reset.
        static Screen() => StandIn.Player.ResetHooks += () => { width = 1920; height = 1080; };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
    }

    public static partial class RenderSettings
    {
        public static Material skybox { get; set; }
    }
}
