// Stand-in for UnityEngine.MeshCollider's convex flag (Unity engine): held as set.
namespace UnityEngine
{
    public partial class MeshCollider
    {
        public bool convex;
    }
}
