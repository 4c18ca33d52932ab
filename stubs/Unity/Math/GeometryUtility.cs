// Stand-in for UnityEngine.GeometryUtility (Unity engine): camera frustum planes and box culling test.
namespace UnityEngine
{
    public static partial class GeometryUtility
    {
        // Six planes (left, right, bottom, top, near, far) with normals pointing into the frustum.
        public static Plane[] CalculateFrustumPlanes(Camera camera) =>
            CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);

        static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjection)
        {
            Vector4 r0 = worldToProjection.GetRowInternal(0), r1 = worldToProjection.GetRowInternal(1);
            Vector4 r2 = worldToProjection.GetRowInternal(2), r3 = worldToProjection.GetRowInternal(3);
            Vector4[] eq = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            var planes = new Plane[6];
            for (int i = 0; i < 6; i++)
            {
                Vector3 n = eq[i];
                float len = n.magnitude;
                planes[i] = new Plane(n, eq[i].w / len);
            }
            return planes;
        }

        // True when the box is inside or intersects every plane's positive side.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                float r = e.x * System.Math.Abs(n.x) + e.y * System.Math.Abs(n.y) + e.z * System.Math.Abs(n.z);
                if (p.GetDistanceToPoint(c) + r < 0f) return false;
            }
            return true;
        }
    }
}
