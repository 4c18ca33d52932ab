using System.Threading.Tasks;
using UnityEngine;

namespace IxsaRa.RayPointer
{
    /// <summary>What the last ray hit: point, surface normal, distance and object (null: nothing).</summary>
    public class PointerHitInfo
    {
        public float distance;
        public Vector3 point;
        public Vector3 normal;
        public GameObject gameObject;
    }

    /// <summary>
    /// The pointer ray of a controller or of the mouse: casts the ray against the scene's colliders
    /// (when geometry raycasts are on), keeps the hit in hitInfo and the settings of its visual
    /// (length, width, intersection sphere), which is shown only while enabled.
    /// </summary>
    public class RayPointer : MonoBehaviour
    {
        public Ray ray;
        public PointerHitInfo hitInfo = new PointerHitInfo();

        public float rayLength = 10f;
        public float rayWidth = 0.005f;
        public float intersectionSphereSize = 0.02f;

        public bool pointerEnabled { get; private set; } = true;
        public bool geometryRaycastEnabled { get; private set; } = true;
        public bool uiRaycastEnabled { get; private set; } = true;
        public bool visualizationEnabled { get; private set; }
        public bool collidersEnabled { get; private set; } = true;

        // End point of the drawn ray: the hit, or the ray's end at its length.
        public Vector3 visualEnd { get; private set; }

        public void Enable(bool flag) => pointerEnabled = flag;
        public void EnableGeometryRaycast(bool flag) => geometryRaycastEnabled = flag;
        public void EnableUIRaycast(bool flag) => uiRaycastEnabled = flag;
        public void EnableRayPointerVisualization(bool flag) => visualizationEnabled = flag;
        public void SetRayLength(float length) => rayLength = length;
        public void SetRayWidth(float width) => rayWidth = width;
        public void SetIntersectionSphereSize(float size) => intersectionSphereSize = size;

        /// <summary>Switches the colliders of the pointer's own visual (so it does not hit itself).</summary>
        public void EnableColliders(bool flag)
        {
            collidersEnabled = flag;
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                c.enabled = flag;
            }
        }

        /// <summary>
        /// Casts ray up to maxDistance (default: the ray length) and stores the result in hitInfo;
        /// feedbackOrigin only moves where the drawn ray starts.
        /// </summary>
        public PointerHitInfo Raycast(Ray ray, float? maxDistance = null, Vector3? feedbackOrigin = null)
        {
            this.ray = ray;
            float dist = maxDistance ?? rayLength;
            // a miss has distance 0 (the tools read distance > 0 as "hit"); its point is the ray's end
            PointerHitInfo hit = new PointerHitInfo { distance = 0f, point = ray.origin + ray.direction * dist, normal = -ray.direction };
            // an explicit cast works while the pointer is switched off too (the tools cast once more on release)
            if (geometryRaycastEnabled && Physics.Raycast(ray, out RaycastHit rh, dist))
            {
                hit.distance = rh.distance;
                hit.point = rh.point;
                hit.normal = rh.normal;
                hit.gameObject = rh.collider != null ? rh.collider.gameObject : null;
            }
            hitInfo = hit;
            UpdateRayVisualization();
            return hit;
        }

        public Task<PointerHitInfo> AsyncRaycast(Ray ray, float? maxDistance = null, Vector3? feedbackOrigin = null)
        {
            return Task.FromResult(Raycast(ray, maxDistance, feedbackOrigin));
        }

        public void UpdateRayVisualization()
        {
            visualEnd = hitInfo.gameObject != null ? hitInfo.point : ray.origin + ray.direction * rayLength;
        }
    }

    /// <summary>Hands the pointer's select button to the UI under the ray.</summary>
    public class UIRayCaster : MonoBehaviour
    {
        public bool SelectDown;
    }
}
