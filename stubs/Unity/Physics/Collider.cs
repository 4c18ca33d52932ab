// Stand-in for UnityEngine.Collider and the Box/Sphere/Capsule/Mesh colliders (Unity engine): shape, trigger flag and material held;
// world bounds and the ray test that Physics uses. No dynamics.
namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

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
                    // A MeshCollider whose mesh has no primitive falls through to a unit box, not
                    // the mesh's own bounds as in Unity.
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
                // A ray that starts inside a sphere hits it here at distance 0, while a Unity
                // raycast does not detect colliders it starts inside.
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

        public PhysicsMaterial material;
    }

    public partial class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }

    public partial class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }

    public partial class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f; public float height = 2f; public int direction = 1; }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        /// <summary>
        /// The convex flag is only held and changes no test.
        /// </summary>
        public bool convex;
    }
}
