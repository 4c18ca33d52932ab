// Stand-in for UnityEngine.Physics, RaycastHit and Collider.bounds (Unity engine): ray casts and sphere overlaps against the world
// bounds of Box/Sphere/Capsule/Mesh colliders (spheres exactly), and trigger enter/stay/exit messages when bounds start, keep
// or stop overlapping during a step. No dynamics.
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

    public partial class Collider
    {
        // The first collider hooks the physics step (trigger messages) into the frame loop.
        static Collider() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Physics).TypeHandle);

        /// <summary>World axis-aligned bounds of the collider shape (local shape transformed by the object's matrix).</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 center = Vector3.zero, size = Vector3.one;
                switch (this)
                {
                    case BoxCollider b: center = b.center; size = b.size; break;
                    case SphereCollider s: center = s.center; size = Vector3.one * (2f * s.radius); break;
                    case CapsuleCollider c:
                        center = c.center;
                        size = Vector3.one * (2f * c.radius);
                        size[c.direction] = Mathf.Max(c.height, 2f * c.radius);
                        break;
                    case MeshCollider m when m.sharedMesh != null && m.sharedMesh.primitive.HasValue:
                        size = PrimitiveSize(m.sharedMesh.primitive.Value); break;
                }
                var mat = transform.localToWorldMatrix;
                var world = new Bounds(mat.MultiplyPoint3x4(center), Vector3.zero);
                Vector3 e = size * 0.5f;
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(mat.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }

        static Vector3 PrimitiveSize(PrimitiveType t) => t switch
        {
            PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
            PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
            PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
            _ => Vector3.one,
        };

        internal bool Active => enabled && gameObject != null && gameObject.activeInHierarchy && !destroyed;

        /// <summary>Ray test against this collider; a sphere collider is hit exactly, other shapes at their bounds.</summary>
        internal bool Intersect(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var b = bounds;
            float dist;
            Vector3 normal;
            if (this is SphereCollider s)
            {
                Vector3 c = b.center, oc = ray.origin - c;
                float r = b.extents.x, bq = Vector3.Dot(oc, ray.direction), cq = oc.sqrMagnitude - r * r, disc = bq * bq - cq;
                if (disc < 0) return false;
                dist = -bq - Mathf.Sqrt(disc);
                if (dist < 0) dist = 0;
                Vector3 p = ray.GetPoint(dist);
                normal = dist == 0 ? -ray.direction : (p - c).normalized;
            }
            else
            {
                if (!b.IntersectRay(ray, out dist)) return false;
                Vector3 p = ray.GetPoint(dist), local = p - b.center, ext = b.extents;
                normal = -ray.direction;
                float best = float.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    float gap = Mathf.Abs(Mathf.Abs(local[i]) - ext[i]);
                    if (dist > 0 && gap < best) { best = gap; normal = Vector3.zero; normal[i] = Mathf.Sign(local[i]); }
                }
            }
            if (dist > maxDistance) return false;
            hit = new RaycastHit { point = ray.GetPoint(dist), normal = normal, distance = dist, collider = this };
            return true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2); // all but "Ignore Raycast"
        public const int AllLayers = ~0;

        static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        static Physics()
        {
            Player.BeforeUpdate += UpdateTriggers;
            Player.ResetHooks += () => touching.Clear();
        }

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
