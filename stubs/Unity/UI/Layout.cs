// Stand-in for the UnityEngine.UI layout components (Unity UI): LayoutElement, ContentSizeFitter, AspectRatioFitter hold their
// settings (sizes, fit modes); layout is not computed, so LayoutRebuilder has nothing to rebuild.
namespace UnityEngine.UI
{
    public partial class LayoutElement : EventSystems.UIBehaviour
    {
        [SerializeField] float m_PreferredHeight = -1f;
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }

        [SerializeField] float m_PreferredWidth = -1f;
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }

        [SerializeField] float m_MinHeight = -1f;
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
    }

    public partial class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        [SerializeField] FitMode m_HorizontalFit, m_VerticalFit;
        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }

        /// <summary>Unity sizes the rect to its content here; no layout is computed.</summary>
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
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
