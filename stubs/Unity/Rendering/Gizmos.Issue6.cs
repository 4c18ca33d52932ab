// Stand-in for UnityEngine.Gizmos (Unity engine): editor scene drawing; holds the colour, draws nothing.
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawRay(Vector3 from, Vector3 direction) { }
    }
}
