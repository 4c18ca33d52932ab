// Stand-in for UnityEngine.Rect (Unity engine): point containment (x and y; min inclusive, max exclusive).
namespace UnityEngine
{
    public partial struct Rect
    {
        public bool Contains(Vector3 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }
}
