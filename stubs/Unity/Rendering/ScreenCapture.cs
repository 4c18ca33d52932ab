// Stand-in for UnityEngine.ScreenCapture (Unity engine): nothing is rendered, so a screenshot is a blank PNG of the screen's size (StbImageWriteSharp).
namespace UnityEngine
{
    public static class ScreenCapture
    {
        /// <summary>Nothing is rendered: the file written is a blank PNG of the screen's size.</summary>
        public static void CaptureScreenshot(string filename)
        {
            using var file = System.IO.File.Create(filename);
            new StbImageWriteSharp.ImageWriter().WritePng(new byte[Screen.width * Screen.height * 4], Screen.width, Screen.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file);
        }
    }
}
