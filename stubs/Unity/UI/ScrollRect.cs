// Stand-in for UnityEngine.UI.ScrollRect (Unity UI): holds content, viewport, axes and the normalized scroll position; as in Unity,
// onValueChanged fires in LateUpdate when the position has changed (by code or by the user). No scrolling physics.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        Vector2 position = new Vector2(0f, 1f);
        Vector2 reported = new Vector2(0f, 1f);

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        public Vector2 normalizedPosition { get => position; set => position = value; }
        public float horizontalNormalizedPosition { get => position.x; set => position = new Vector2(value, position.y); }
        public float verticalNormalizedPosition { get => position.y; set => position = new Vector2(position.x, value); }

        protected virtual void LateUpdate()
        {
            if (position == reported) return;
            reported = position;
            onValueChanged.Invoke(position);
        }
    }
}
