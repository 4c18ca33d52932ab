// Stand-in for UnityEngine.Collision (Unity physics): the number of contact points the host reports (no dynamics here).
namespace UnityEngine
{
    public partial class Collision
    {
        public int contactCount { get; set; }
    }
}
