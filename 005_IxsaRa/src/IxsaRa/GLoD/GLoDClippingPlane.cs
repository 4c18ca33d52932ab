using UnityEngine;

namespace IxsaRa.GLoD
{
    /// <summary>
    /// One clipping plane registered on a GLoDObject: its pose for the shader, and the highlight
    /// settings. A plane registered with zero dimensions is infinite, and infinite planes also cull
    /// whole nodes that lie behind them.
    /// </summary>
    public class GLoDClippingPlane
    {
        public bool enabledFlag = false;
        public bool infiniteFlag = false;

        public Matrix4x4 matrix;
        public Vector3 position;
        public Vector3 normal;
        public Vector2 dimensions;

        public Color planeColor = Color.white;
        public float planeMaxDistance = 0.5f;
        public float planeFalloffFactor = 2.0f;
        public bool enablePlaneHighlighting = true;

        public GLoDClippingPlane(Matrix4x4 matrix, Vector3 position, Vector3 normal, Vector2 dimensions)
        {
            this.matrix = matrix;
            this.position = position;
            this.normal = normal;
            this.dimensions = dimensions;
            this.infiniteFlag = dimensions.x == 0f && dimensions.y == 0f;
        }

        /// <summary>
        /// True when the whole axis-aligned box lies behind the plane, i.e. on the side opposite to
        /// its normal, where the shader clips everything away.
        /// </summary>
        public bool IsBoxBehind(Vector3 center, Vector3 extents)
        {
            Vector3 n = normal.normalized;
            float distance = Vector3.Dot(center - position, n);
            float radius = Mathf.Abs(extents.x * n.x) + Mathf.Abs(extents.y * n.y) + Mathf.Abs(extents.z * n.z);
            return distance + radius < 0f;
        }
    }
}
