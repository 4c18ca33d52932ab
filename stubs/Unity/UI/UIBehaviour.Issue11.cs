// Stand-in for UnityEngine.EventSystems.UIBehaviour (Unity UI): the size-change message; layout is not computed, the host sends it.
namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour
    {
        protected virtual void OnRectTransformDimensionsChange() { }
    }
}
