// Stand-in for UnityEngine.GUI (Unity engine, immediate-mode GUI): nothing is drawn; the last label is kept.
namespace UnityEngine
{
    public static class GUI
    {
        public static string lastLabel;

        public static void Label(Rect position, string text) { lastLabel = text; }
    }
}
