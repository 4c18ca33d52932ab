// Stand-in for UnityEngine.EventSystems.EventTrigger (Unity UI): entries per event type; the host (or a test) fires them with Invoke.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Select = 9, Deselect = 10 }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        /// <summary>Fires the callbacks of all entries for the event type.</summary>
        public void Invoke(EventTriggerType type, BaseEventData data)
        {
            foreach (var e in triggers.ToArray())
                if (e.eventID == type) e.callback.Invoke(data);
        }
    }
}
