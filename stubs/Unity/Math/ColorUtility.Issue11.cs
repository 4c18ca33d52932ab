// Stand-in for UnityEngine.ColorUtility (Unity engine): "RRGGBB" of a colour.
namespace UnityEngine
{
    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }
}
