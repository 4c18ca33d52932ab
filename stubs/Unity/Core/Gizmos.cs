// Stand-in for UnityEngine.Gizmos (Unity engine): the colour is held; drawing calls do nothing.
namespace UnityEngine
{
    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }

        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }
}
