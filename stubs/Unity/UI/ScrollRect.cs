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

        [SerializeField] Vector2 position = new Vector2(0f, 1f);
        Vector2 reported = new Vector2(0f, 1f);
        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] Scrollbar m_VerticalScrollbar;
        readonly ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public ScrollRectEvent onValueChanged => m_OnValueChanged;

        /// <summary>
        /// Unlike Unity, which moves the content rect to the new position and reads the position
        /// back from the content's bounds, this stub only stores the value, so content never moves.
        /// </summary>
        public Vector2 normalizedPosition { get => position; set => position = value; }
        public float verticalNormalizedPosition { get => position.y; set => position = new Vector2(position.x, value); }

        protected override void OnEnable() => reported = position;

        protected virtual void LateUpdate()
        {
            if (position == reported) return;
            reported = position;
            onValueChanged.Invoke(position);
        }
    }
}
