/*
 * Works out the item's centre in the content's local space and, on each axis, turns its distance
 * from the content's left or top edge into a fraction of the part of the content that cannot be
 * seen. An axis whose content fits inside the viewport keeps its current position.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    /// <summary>
    /// Scrolls a ScrollRect so that an item of its content is centred in the viewport, as far as
    /// the content allows.
    /// </summary>
    public static class ScrollViewFocusFunctions
    {
        public static void FocusOnItem(ScrollRect scrollRect, RectTransform item)
        {
            if (scrollRect == null || item == null || scrollRect.content == null)
            {
                return;
            }
            RectTransform content = scrollRect.content;
            // With no viewport assigned, the ScrollRect's own rect is used as the visible area.
            RectTransform viewport = scrollRect.viewport != null ? scrollRect.viewport : scrollRect.GetComponent<RectTransform>();
            Rect contentRect = content.rect;
            Rect viewRect = viewport.rect;
            Rect itemRect = item.rect;

            // Item centre in the content's local space.
            Vector3 centre = content.InverseTransformPoint(item.TransformPoint(new Vector3(itemRect.x + itemRect.width / 2f, itemRect.y + itemRect.height / 2f, 0f)));
            Vector2 position = scrollRect.normalizedPosition;

            float hiddenWidth = contentRect.width - viewRect.width;
            if (hiddenWidth > 0f)
            {
                float fromLeft = centre.x - contentRect.x;
                // The fraction is clamped, so items near an edge scroll only as far as the content
                // goes.
                position.x = Mathf.Clamp01((fromLeft - viewRect.width / 2f) / hiddenWidth);
            }
            float hiddenHeight = contentRect.height - viewRect.height;
            if (hiddenHeight > 0f)
            {
                float fromTop = contentRect.y + contentRect.height - centre.y;
                // The distance is measured from the top, but a normalized y of 1 means the top, so
                // it is flipped. For example, with content 1000 tall, a viewport 400 tall and an
                // item centre 700 below the top: (700 - 200) / 600 ≈ 0.83, so y ≈ 0.17.
                position.y = 1f - Mathf.Clamp01((fromTop - viewRect.height / 2f) / hiddenHeight);
            }
            scrollRect.normalizedPosition = position;
        }
    }
}
