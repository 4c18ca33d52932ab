// Stand-in for UnityEngine.Physics and RaycastHit (Unity engine): ray casts and sphere overlaps against the world bounds of
// Box/Sphere/Capsule/Mesh colliders (spheres exactly, see Collider.cs), and trigger enter/stay/exit messages when bounds start,
// keep or stop overlapping during a step. No dynamics.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2); // all but "Ignore Raycast"
        public const int AllLayers = ~0;

        static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        static Physics()
        {
            // Trigger pairs are checked once per frame before Update, and neither object needs a
            // Rigidbody, while Unity checks them in the physics step and needs one on at least one
            // object.
            Player.BeforeUpdate += UpdateTriggers;
            Player.ResetHooks += () => touching.Clear();
        }

        /// <summary>
        /// UseGlobal behaves as Collide here, since only Ignore filters out triggers; Unity instead
        /// follows Physics.queriesHitTriggers.
        /// </summary>
        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.Active && (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Raycast(ray, out _, maxDistance, layerMask);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask);

        /// <summary>All hits along the ray, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var result = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, queryTriggerInteraction))
                if (c.Intersect(ray, maxDistance, out var hit)) result.Add(hit);
            // The hits are sorted nearest first here, while Unity's RaycastAll gives no order.
            return result.OrderBy(h => h.distance).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();

        /// <summary>Sends OnTriggerEnter/OnTriggerExit(Collider other) to both objects when a pair with a trigger starts or stops overlapping (no exit when one of them was disabled or destroyed), OnTriggerStay each later step it still overlaps.</summary>
        static void UpdateTriggers()
        {
            var all = Object.FindObjectsOfType<Collider>().Where(c => c.Active).ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    var a = all[i]; var b = all[j];
                    if ((a.isTrigger || b.isTrigger) && a.gameObject != b.gameObject && a.bounds.Intersects(b.bounds))
                        now.Add(a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a));
                }
            foreach (var pair in now.Where(p => !touching.Contains(p)).ToList()) Notify(pair, "OnTriggerEnter");
            foreach (var pair in now.Where(touching.Contains).ToList()) Notify(pair, "OnTriggerStay");
            foreach (var pair in touching.Where(p => !now.Contains(p) && p.Item1.Active && p.Item2.Active).ToList()) Notify(pair, "OnTriggerExit"); // as in Unity, no exit for a collider disabled or destroyed inside
            touching.Clear();
            touching.UnionWith(now);
        }

        static void Notify((Collider a, Collider b) pair, string message)
        {
            if (pair.a != null && pair.a.gameObject != null) pair.a.gameObject.SendMessage(message, pair.b, SendMessageOptions.DontRequireReceiver);
            if (pair.b != null && pair.b.gameObject != null) pair.b.gameObject.SendMessage(message, pair.a, SendMessageOptions.DontRequireReceiver);
        }
    }
}
