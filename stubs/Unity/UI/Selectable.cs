// Stand-in for UnityEngine.UI.Selectable, ColorBlock, Button, Toggle, Slider, Scrollbar (Unity UI): controls keep their
// state, follow pointer/selection events into their selection state and fire their events as Unity does; *WithoutNotify fires nothing.
// Values a scene sets are [SerializeField] fields (copied by Instantiate); events are readonly (each copy gets its own).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        [SerializeField] bool interactableFlag = true;
        [SerializeField] Transition m_Transition = Transition.ColorTint;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] Graphic m_TargetGraphic;
        bool pointerInside, pointerDown, hasSelection;

        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; OnSetProperty(); } }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }

        public bool interactable
        {
            get => interactableFlag;
            set
            {
                if (interactableFlag == value) return;
                interactableFlag = value;
                // When interactable is turned off, Unity also clears the event system's selection
                // if it holds this object. Here only the local selected flag drops.
                if (!value) hasSelection = false;
                OnSetProperty();
            }
        }

        /// <summary>
        /// Unity also returns false when a parent CanvasGroup blocks interaction. Here only the
        /// flag counts.
        /// </summary>
        public virtual bool IsInteractable() => interactableFlag;

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (pointerDown) return SelectionState.Pressed;
                if (hasSelection) return SelectionState.Selected;
                if (pointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        protected override void Awake()
        {
            if (targetGraphic == null) targetGraphic = GetComponent<Graphic>();
        }

        protected override void OnEnable() => DoStateTransition(currentSelectionState, true);

        protected override void OnDisable()
        {
            pointerInside = pointerDown = hasSelection = false;
            DoStateTransition(SelectionState.Normal, true);
        }

        void OnSetProperty() => DoStateTransition(currentSelectionState, false);

        /// <summary>Colour tint: the state's colour times the multiplier is faded onto the target graphic.</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            // Unity swaps the sprite for SpriteSwap and sets an animator trigger for Animation.
            // Here both transitions do nothing.
            if (!gameObject.activeInHierarchy || transition != Transition.ColorTint || targetGraphic == null) return;
            var cb = colors;
            Color c = state switch
            {
                SelectionState.Highlighted => cb.highlightedColor,
                SelectionState.Pressed => cb.pressedColor,
                SelectionState.Selected => cb.selectedColor,
                SelectionState.Disabled => cb.disabledColor,
                _ => cb.normalColor,
            };
            targetGraphic.CrossFadeColor(c * cb.colorMultiplier, instant ? 0f : cb.fadeDuration, true, true);
        }

        public virtual void Select()
        {
            // With no event system Unity does nothing, but this stub marks the control selected
            // directly.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
            else OnSelect(new BaseEventData(null));
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // The pressed button is not checked here or in the click handlers below, whereas Unity
            // acts only on the left button.
            if (IsInteractable()) Select();
            pointerDown = true;
            OnSetProperty();
        }

        public virtual void OnPointerUp(PointerEventData eventData) { pointerDown = false; OnSetProperty(); }
        public virtual void OnPointerEnter(PointerEventData eventData) { pointerInside = true; OnSetProperty(); }
        public virtual void OnPointerExit(PointerEventData eventData) { pointerInside = false; OnSetProperty(); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; OnSetProperty(); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; OnSetProperty(); }

        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        readonly ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick => m_OnClick;

        /// <summary>A click reaches onClick only while the button is active and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public partial class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] bool on;
        public readonly ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        /// <summary>
        /// Unity also tells the toggle's ToggleGroup, turning the group's other toggles off, and
        /// fades its check graphic. Neither happens here.
        /// </summary>
        void Set(bool value, bool notify)
        {
            if (on == value) return;
            on = value;
            if (notify) onValueChanged.Invoke(on);
        }

        void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData) => InternalToggle();
    }

    public partial class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        [SerializeField] float minimum, maximum = 1f, current;
        [SerializeField] bool m_WholeNumbers;
        public readonly SliderEvent onValueChanged = new SliderEvent();
        public bool wholeNumbers { get => m_WholeNumbers; set => m_WholeNumbers = value; }
        /// <summary>
        /// Unity re-clamps with notification, so a clamped value fires onValueChanged. Here the
        /// re-clamp is silent, and setting wholeNumbers does not round the current value as Unity
        /// does.
        /// </summary>
        public float minValue { get => minimum; set { minimum = value; Set(current, false); } }
        public float maxValue { get => maximum; set { maximum = value; Set(current, false); } }
        public float value { get => current; set => Set(value, true); }
        public float normalizedValue { get => Mathf.Approximately(minimum, maximum) ? 0 : Mathf.InverseLerp(minimum, maximum, current); set => this.value = Mathf.Lerp(minimum, maximum, value); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, minimum, maximum);
            if (wholeNumbers) v = Mathf.Round(v);
            if (current == v) return;
            current = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public partial class Scrollbar : Selectable { }
}
