// Stand-in for the UnityEngine.UI layout components (Unity UI): LayoutElement, ContentSizeFitter, AspectRatioFitter hold their
// settings; layout is not computed, so LayoutRebuilder has nothing to rebuild.
namespace UnityEngine.UI
{
    public partial class LayoutElement : EventSystems.UIBehaviour
    {
        [SerializeField] float m_PreferredHeight = -1f;
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
    }

    public partial class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        [SerializeField] FitMode m_HorizontalFit, m_VerticalFit;
        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }
    }

    public partial class AspectRatioFitter : EventSystems.UIBehaviour
    {
        [SerializeField] float m_AspectRatio = 1f;
        public float aspectRatio { get => m_AspectRatio; set => m_AspectRatio = value; }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
