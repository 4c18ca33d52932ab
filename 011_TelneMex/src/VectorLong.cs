/*
 * Value types holding the integer components of a quantized vector or quaternion, with no
 * conversion logic of their own. Vector3Long compares component by component, so it can act as a
 * dictionary key or be checked for change. QuaternionLong defines no equality members, so == is
 * not available for it.
 */
using System;

namespace TelneMex {
    /// <summary>
    /// A Vector3 quantized to whole steps of some precision (see Compression.ScaleToLong).
    /// </summary>
    public struct Vector3Long : IEquatable<Vector3Long> {
        public long x;
        public long y;
        public long z;

        public static readonly Vector3Long zero = new Vector3Long(0, 0, 0);
        public static readonly Vector3Long one = new Vector3Long(1, 1, 1);

        public Vector3Long(long x, long y, long z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool Equals(Vector3Long other) => x == other.x && y == other.y && z == other.z;
        /// <summary>
        /// A null or non-Vector3Long object is simply unequal rather than an error.
        /// </summary>
        public override bool Equals(object obj) => obj is Vector3Long other && Equals(other);
        /// <summary>
        /// All three components feed the hash, so values that are Equals always hash alike, as
        /// dictionaries and sets require.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static bool operator ==(Vector3Long a, Vector3Long b) => a.Equals(b);
        public static bool operator !=(Vector3Long a, Vector3Long b) => !a.Equals(b);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    /// <summary>
    /// A Quaternion quantized component by component, for the high-precision rotation form.
    /// </summary>
    public struct QuaternionLong {
        public long x;
        public long y;
        public long z;
        public long w;

        public static readonly QuaternionLong identity = new QuaternionLong(0, 0, 0, 1);

        public QuaternionLong(long x, long y, long z, long w) {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }
}
