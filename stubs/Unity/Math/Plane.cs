// Stand-in for UnityEngine.Plane (Unity engine): infinite plane, dot(normal, p) + distance = 0.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public partial struct Plane
    {
        public Vector3 normal;
        public float distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = Vector3.Normalize(inNormal);
            distance = -Vector3.Dot(normal, inPoint);
        }

        public Plane(Vector3 inNormal, float d)
        {
            normal = Vector3.Normalize(inNormal);
            distance = d;
        }

        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;

        // Ray hits in front: true with the distance along the ray. Parallel: false, 0.
        // Behind the origin: false with the negative distance, as Unity.
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, normal);
            float ndot = -Vector3.Dot(ray.origin, normal) - distance;
            if (Math.Abs(vdot) < 1e-6f) { enter = 0f; return false; }
            enter = ndot / vdot;
            return enter > 0f;
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "(normal:{0}, distance:{1:F2})", normal, distance);
    }
}
