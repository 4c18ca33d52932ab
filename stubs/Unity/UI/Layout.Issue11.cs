// Stand-in for UnityEngine.UI LayoutElement / ContentSizeFitter (Unity UI): minimum height held; layout is not computed.
namespace UnityEngine.UI
{
    public partial class LayoutElement
    {
        [SerializeField] float m_MinHeight = -1f;
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
    }

    public partial class ContentSizeFitter
    {
        /// <summary>Unity sizes the rect to its content here; no layout is computed.</summary>
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }
}
