// Stand-in for UnityEngine.RectTransform (Unity engine), UI part: sizing along one axis with the current anchors.
namespace UnityEngine
{
    public partial class RectTransform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        /// <summary>Sets sizeDelta so that rect has the given size on that axis (the anchors' share of the parent counts).</summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            float parentSize = 0f;
            if (parent is RectTransform p) parentSize = axis == Axis.Horizontal ? p.rect.width : p.rect.height;
            Vector2 d = sizeDelta;
            if (axis == Axis.Horizontal) d.x = size - parentSize * (anchorMax.x - anchorMin.x);
            else d.y = size - parentSize * (anchorMax.y - anchorMin.y);
            sizeDelta = d;
        }
    }
}
