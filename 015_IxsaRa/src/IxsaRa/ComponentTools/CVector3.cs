using System;
using UnityEngine;

namespace IxsaRa.ComponentTools
{
    /// <summary>
    /// Serializable 3-component vector (BinaryFormatter can store it, unlike UnityEngine.Vector3);
    /// used for the bounds of the PVS KD-tree cells. Converts to and from Vector3.
    /// </summary>
    [Serializable]
    public struct CVector3
    {
        public float x;
        public float y;
        public float z;

        public CVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public CVector3(Vector3 v) : this(v.x, v.y, v.z) { }

        public static implicit operator Vector3(CVector3 v) => new Vector3(v.x, v.y, v.z);
        public static implicit operator CVector3(Vector3 v) => new CVector3(v);

        public static CVector3 operator +(CVector3 a, CVector3 b) => new CVector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static CVector3 operator -(CVector3 a, CVector3 b) => new CVector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static CVector3 operator *(CVector3 a, float f) => new CVector3(a.x * f, a.y * f, a.z * f);

        public override string ToString() => string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }
}
