// Stand-in for UnityEngine.UI.Selectable, ColorBlock, Button, Toggle, ToggleGroup, Slider, Scrollbar (Unity UI): controls keep their
// state, follow pointer/selection events into their selection state and fire their events as Unity does; *WithoutNotify fires nothing.
using System;
using System.Collections.Generic;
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

        bool interactableFlag = true;
        bool pointerInside, pointerDown, hasSelection;

        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        public bool interactable
        {
            get => interactableFlag;
            set
            {
                if (interactableFlag == value) return;
                interactableFlag = value;
                if (!value) hasSelection = false;
                OnSetProperty();
            }
        }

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
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
            else OnSelect(new BaseEventData(null));
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (IsInteractable()) Select();
            pointerDown = true;
            OnSetProperty();
        }

        public virtual void OnPointerUp(PointerEventData eventData) { pointerDown = false; OnSetProperty(); }
        public virtual void OnPointerEnter(PointerEventData eventData) { pointerInside = true; OnSetProperty(); }
        public virtual void OnPointerExit(PointerEventData eventData) { pointerInside = false; OnSetProperty(); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; OnSetProperty(); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; OnSetProperty(); }
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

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

        bool on;
        ToggleGroup toggleGroup;
        public ToggleEvent onValueChanged = new ToggleEvent();
        public Graphic graphic;

        public ToggleGroup group
        {
            get => toggleGroup;
            set
            {
                toggleGroup?.UnregisterToggle(this);
                toggleGroup = value;
                if (value != null && IsActive()) { value.RegisterToggle(this); if (on) value.NotifyToggleOn(this); }
            }
        }

        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (on == value) return;
            if (!value && toggleGroup != null && toggleGroup.isActiveAndEnabled && !toggleGroup.allowSwitchOff && toggleGroup.IsOnlyOn(this)) return;
            on = value;
            if (value && toggleGroup != null && toggleGroup.isActiveAndEnabled) toggleGroup.NotifyToggleOn(this, notify);
            if (notify) onValueChanged.Invoke(on);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (toggleGroup != null) { toggleGroup.RegisterToggle(this); if (on) toggleGroup.NotifyToggleOn(this); }
        }

        protected override void OnDisable()
        {
            toggleGroup?.UnregisterToggle(this);
            base.OnDisable();
        }

        void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData) => InternalToggle();
    }

    public partial class ToggleGroup : UIBehaviour
    {
        readonly List<Toggle> toggles = new List<Toggle>();
        public bool allowSwitchOff { get; set; }

        internal void RegisterToggle(Toggle t) { if (!toggles.Contains(t)) toggles.Add(t); }
        internal void UnregisterToggle(Toggle t) => toggles.Remove(t);
        internal bool IsOnlyOn(Toggle t) => toggles.TrueForAll(o => o == t || !o.isOn);

        /// <summary>Switches every other toggle of the group off.</summary>
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var t in toggles.ToArray())
            {
                if (t == toggle) continue;
                if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
            }
        }

        public bool AnyTogglesOn() => toggles.Exists(t => t.isOn);
    }

    public partial class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        float minimum, maximum = 1f, current;
        public SliderEvent onValueChanged = new SliderEvent();
        public bool wholeNumbers { get; set; }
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

    public partial class Scrollbar : Selectable
    {
        [Serializable] public class ScrollEvent : UnityEvent<float> { }

        float current;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float value { get => current; set { float v = Mathf.Clamp01(value); if (current == v) return; current = v; onValueChanged.Invoke(v); } }
    }
}
