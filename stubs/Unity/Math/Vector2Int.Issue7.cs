// Stand-in for UnityEngine.Vector2Int (Unity engine): component indexer.
using System;

namespace UnityEngine
{
    public partial struct Vector2Int
    {
        public int this[int index]
        {
            get => index switch { 0 => x, 1 => y, _ => throw new IndexOutOfRangeException("Invalid Vector2Int index!") };
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; default: throw new IndexOutOfRangeException("Invalid Vector2Int index!"); } }
        }
    }
}
