// Stand-in for the UnityEngine.UI layout components (Unity UI): LayoutElement, ContentSizeFitter, AspectRatioFitter hold their
// settings; layout is not computed, so LayoutRebuilder has nothing to rebuild.
namespace UnityEngine.UI
{
    public partial class LayoutElement : EventSystems.UIBehaviour
    {
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
    }

    public partial class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public partial class AspectRatioFitter : EventSystems.UIBehaviour
    {
        public float aspectRatio { get; set; } = 1f;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
