using UnityEngine;

namespace Galdatec.RalbeTorNexus
{
    /// <summary>
    /// A 3D plane in space that can be used for culling and clipping.
    /// </summary>
    public class ClippingPlane
    {
        /// <summary>True if this plane is in use.</summary>
        public bool isActive;
        /// <summary>The normal of the clipping plane, measured in world-space.</summary>
        public Vector3 normal;
        /// <summary>The position of the 3D plane in world-space.</summary>
        public Vector3 position;

        /// <summary>Creates and initializes a new ClippingPlane object.</summary>
        /// <param name="position">A point that lies exactly on the plane, measured in world-space.</param>
        /// <param name="normal">The normal of the clipping plane, measured in world-space.</param>
        public ClippingPlane(Vector3 position, Vector3 normal)
        {
            // New planes start active; clear isActive to keep the plane without applying it.
            isActive = true;
            this.position = position;
            this.normal = normal;
        }

        /// <summary>Checks whether a sphere has completely passed this clipping plane.</summary>
        /// <param name="spherePosition">The position of the sphere in world-space.</param>
        /// <param name="radius">The radius of the sphere.</param>
        public bool IsSphereBehind(Vector3 spherePosition, float radius)
        {
            // The dot product is the signed distance only when normal has unit length; otherwise
            // it is scaled by normal's length. Example: normal (0,2,0), centre 1 below the plane
            // gives -2, so a radius 1.5 sphere counts as behind. Touching spheres, exactly
            // -radius, are not behind.
            if (Vector3.Dot(normal, spherePosition - position) < -radius)
            {
                return true;
            }

            return false;
        }
    }
}
