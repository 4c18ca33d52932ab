// Stand-in for UnityEngine.EventSystems (Unity UI): UIBehaviour, EventSystem, event data and the handler interfaces; no raycasting,
// the host (or a test) calls the handlers as the EventSystem would, sends the size-change message and sets the current module.
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;

        protected virtual void OnRectTransformDimensionsChange() { }
    }

    public partial class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        /// <summary>
        /// Private in this stub, while Unity exposes currentSelectedGameObject as a public
        /// read-only property.
        /// </summary>
        GameObject currentSelectedGameObject;

        protected override void OnEnable() { if (current == null) current = this; }
        protected override void OnDisable() { if (current == this) current = null; }

        /// <summary>Moves the selection: OnDeselect on the old object's handlers, OnSelect on the new one's.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            // There is no guard against a handler selecting again mid-move, while Unity refuses
            // and logs such a nested selection.
            if (selected == currentSelectedGameObject) return;
            var data = new BaseEventData(this);
            if (currentSelectedGameObject != null)
                foreach (var h in currentSelectedGameObject.GetComponents<IDeselectHandler>()) h.OnDeselect(data);
            currentSelectedGameObject = selected;
            if (selected != null)
                foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(data);
        }

        /// <summary>The input module in use (set by the scene/host).</summary>
        public BaseInputModule currentInputModule { get; set; }
    }

    public class BaseEventData
    {
        /// <summary>
        /// Only the event system is held, while Unity's event data also carries a used flag and
        /// selection.
        /// </summary>
        protected readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
    }

    public partial class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 delta { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
}
