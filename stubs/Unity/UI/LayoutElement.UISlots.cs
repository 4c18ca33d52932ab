// Stand-in for UnityEngine.UI.LayoutElement (Unity UI): the preferred width it holds; layout is not computed.
namespace UnityEngine.UI
{
    public partial class LayoutElement
    {
        [SerializeField] float m_PreferredWidth = -1f;
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
    }
}
