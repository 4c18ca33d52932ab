// Stand-in for UnityEngine.EventSystems.IPointerMoveHandler (Unity UI): plain handler interface.
namespace UnityEngine.EventSystems
{
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
}
