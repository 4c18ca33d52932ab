// Stand-in for UnityEngine.Screen, Display, Resolution, Cursor and FullScreenMode (Unity engine): window and display values held for the host.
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

        /// <summary>
        /// The fullscreenMode argument is ignored and fullScreen is left as it was, unlike Unity,
        /// which applies the requested mode.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
        }

        public static bool fullScreen { get; set; }
        public static Resolution currentResolution => new Resolution { width = width, height = height };
        /// <summary>
        /// The refresh rate is fixed at 60 Hz here rather than read from a display.
        /// </summary>
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo { width = width, height = height, refreshRate = new RefreshRate { numerator = 60, denominator = 1 } };
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
        public RefreshRate refreshRate;
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
    }
}
