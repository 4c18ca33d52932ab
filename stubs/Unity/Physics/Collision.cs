// Stand-in for UnityEngine.Collision (Unity engine): the collider and the number of contact points the host reports (no dynamics here).
namespace UnityEngine
{
    /// <summary>Collision details passed to OnCollisionEnter (no dynamics here: only what the host reports).</summary>
    public partial class Collision
    {
        public Collider collider { get; set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;

        public int contactCount { get; set; }
    }
}
