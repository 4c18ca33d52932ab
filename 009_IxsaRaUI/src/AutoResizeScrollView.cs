/*
 * Keeps a scroll view's height equal to its content's height, capped at the parent's height or a
 * fixed limit, and turns on vertical scrolling only when the content overflows that cap. Awake
 * sets up anchors, the content's size fitter and the starting scroll state, then hooks the canvas
 * pre-render event. Each render pass it rebuilds the content layout and resizes only if the
 * content or parent height changed.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(LayoutElement))]
public class AutoResizeScrollView : MonoBehaviour {

    [Header("References")]
    public ScrollRect scrollRect;
    public RectTransform content;

    [Header("Settings")]
    public int fixedMaxHeight = 0;
    public bool anchorTop = false;

    private RectTransform rectTransform;
    private RectTransform parentRect;
    private LayoutElement layoutElement;
    /// <summary>
    /// The -1 starting values keep the first check from matching real heights, so sizes are applied
    /// on the first pass.
    /// </summary>
    private float lastContentHeight = -1f;
    private float lastParentHeight = -1f;

    void Awake() {
        rectTransform = GetComponent<RectTransform>();
        layoutElement = GetComponent<LayoutElement>();

        if (scrollRect == null)
            scrollRect = GetComponentInChildren<ScrollRect>();
        if (content == null && scrollRect != null)
            content = scrollRect.content;

        parentRect = rectTransform.parent as RectTransform;

        // Both vertical anchors sit at the bottom, so height comes from the LayoutElement; the
        // pivot picks which edge stays fixed.
        rectTransform.anchorMin = new Vector2(rectTransform.anchorMin.x, 0f);
        rectTransform.anchorMax = new Vector2(rectTransform.anchorMax.x, 0f);
        rectTransform.pivot = new Vector2(rectTransform.pivot.x, anchorTop ? 1f : 0f);

        // The fitter makes content.rect.height track the children's preferred height, which the
        // sizing step reads.
        if (content.GetComponent<ContentSizeFitter>() == null) {
            var f = content.gameObject.AddComponent<ContentSizeFitter>();
            f.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            f.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        }

        if (scrollRect != null) {
            scrollRect.horizontal = false;
            scrollRect.vertical = false;
        }

        // The handler is removed in OnDestroy so the static event stops calling this object once
        // it is gone.
        Canvas.willRenderCanvases += OnWillRenderCanvases;
    }

    void OnDestroy() {
        Canvas.willRenderCanvases -= OnWillRenderCanvases;
    }

    private void OnWillRenderCanvases() {
        UpdateHeightIfChanged();
    }

    private void UpdateHeightIfChanged() {
        if (rectTransform == null || content == null || parentRect == null || layoutElement == null)
            return;

        // Forces the rebuild now, so the height read below includes child changes made this frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);

        float contentHeight = content.rect.height;
        float parentHeight = parentRect.rect.height;

        if (Mathf.Approximately(contentHeight, lastContentHeight) &&
            Mathf.Approximately(parentHeight, lastParentHeight))
            return;

        lastContentHeight = contentHeight;
        lastParentHeight = parentHeight;

        // For example, with content 800 and parent 600, a fixedMaxHeight of 0 gives a preferred
        // height of 600 with scrolling; a fixedMaxHeight of 300 gives 300.
        float maxHeight = fixedMaxHeight > 0 ? fixedMaxHeight : parentHeight;
        bool needsScroll = contentHeight > maxHeight;

        layoutElement.preferredHeight = Mathf.Min(contentHeight, maxHeight);

        if (scrollRect != null) {
            scrollRect.vertical = needsScroll;
            if (scrollRect.verticalScrollbar != null)
                scrollRect.verticalScrollbar.gameObject.SetActive(needsScroll);
        }

        if (!needsScroll) {
            float offset = anchorTop ? 0f : (layoutElement.preferredHeight - contentHeight) / 2f;
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, -offset);
        } else if (scrollRect != null) {
            // A normalized value of 1 shows the top of the content and 0 the bottom.
            scrollRect.verticalNormalizedPosition = anchorTop ? 1f : 0f;
        }
    }
}
