// Stand-in for UnityEngine.Pose (Unity engine): position and rotation pair.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public partial struct Pose : IEquatable<Pose>
    {
        /// <summary>
        /// Unity's Pose also offers identity, forward, right, up and GetTransformedBy, none of
        /// which this stub defines.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public static bool operator ==(Pose a, Pose b) => a.position == b.position && a.rotation == b.rotation;
        public static bool operator !=(Pose a, Pose b) => !(a == b);

        public bool Equals(Pose o) => position.Equals(o.position) && rotation.Equals(o.rotation);
        public override bool Equals(object obj) => obj is Pose p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(position, rotation);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", position, rotation);
    }
}
