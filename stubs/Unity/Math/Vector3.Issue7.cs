// Stand-in for UnityEngine.Vector3 (Unity engine): component indexer.
using System;

namespace UnityEngine
{
    public partial struct Vector3
    {
        public float this[int index]
        {
            get => index switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException("Invalid Vector3 index!") };
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException("Invalid Vector3 index!"); } }
        }
    }
}
