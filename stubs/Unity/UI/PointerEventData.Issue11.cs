// Stand-in for UnityEngine.EventSystems.PointerEventData (Unity UI): the pointer's move since the last event, set by the host.
namespace UnityEngine.EventSystems
{
    public partial class PointerEventData
    {
        public Vector2 delta { get; set; }
    }
}
