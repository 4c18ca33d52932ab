// Stand-in for UnityEngine.Vector3 (Unity engine): the component indexer (0 = x, 1 = y, 2 = z).
namespace UnityEngine
{
    public partial struct Vector3
    {
        public float this[int index]
        {
            get => index == 0 ? x : index == 1 ? y : index == 2 ? z : throw new System.IndexOutOfRangeException("Invalid Vector3 index");
            set { if (index == 0) x = value; else if (index == 1) y = value; else if (index == 2) z = value; else throw new System.IndexOutOfRangeException("Invalid Vector3 index"); }
        }
    }
}
