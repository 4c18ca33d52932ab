using UnityEngine;

namespace VALTEZA.Core.Utility
{
    public static class MathUtils
    {
        /// <summary>
        /// Angle in degrees (-180..180) from 'from' to 'to', positive when the turn is clockwise
        /// seen along axis (Unity's left-handed convention); the sign comes from the side of the
        /// plane through from and to that axis lies on.
        /// </summary>
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            float angle = Vector3.Angle(from, to);
            float side = Vector3.Dot(axis, Vector3.Cross(from, to));
            return side < 0 ? -angle : angle;
        }
    }
}
