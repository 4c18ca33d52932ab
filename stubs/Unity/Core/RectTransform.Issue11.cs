// Stand-in for UnityEngine.RectTransform (Unity engine): the rectangle's four corners in world space.
namespace UnityEngine
{
    public partial class RectTransform
    {
        /// <summary>Bottom-left, top-left, top-right, bottom-right, as Unity orders them.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
        }
    }
}
