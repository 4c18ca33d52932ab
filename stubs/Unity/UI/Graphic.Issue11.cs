// Stand-in for UnityEngine.UI.Graphic (Unity UI): marks the graphic for a rebuild; nothing is drawn.
namespace UnityEngine.UI
{
    public partial class Graphic
    {
        public virtual void SetAllDirty() { SetVerticesDirty(); }
    }
}
