/*
 * Extends Toggle so its value shows both as label text and as a background tint. Awake picks the
 * graphic and paints it, and OnEnable subscribes OnToggled to onValueChanged. Every value change
 * or selection-state change then funnels into the overridden DoStateTransition, which multiplies
 * the ColorBlock state color by an on/off base color.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    [AddComponentMenu("UI/Toggle Button", 33)]
    public class ToggleButton : Toggle
    {
        [Header("Visuals")]
        [Tooltip("Graphic to tint (usually the Image on the same GameObject). If null, uses targetGraphic.")]
        [SerializeField] private Graphic background;

        [SerializeField] private string offText = "Off";
        [SerializeField] private string onText = "On";
        [Header("Label")]
        [SerializeField] private TMP_Text tmpText;

        [Header("On/Off Base Colors")]
        [Tooltip("Multiplied with the Selectable state color (normal/highlighted/pressed/disabled).")]
        [SerializeField] private Color offBaseColor = Color.white;
        [SerializeField] private Color onBaseColor = Color.white;

        [Header("Init")]
        [SerializeField] private bool animateOnEnable = false;

        protected override void Awake()
        {
            base.Awake();

            // Falls back to targetGraphic; if both are unset, DoStateTransition returns early and
            // no tint is applied.
            if (!background)
                background = targetGraphic;

            ApplyLabel();
            DoStateTransition(SelectionState.Normal, true);
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Avoid double hookup
            onValueChanged.RemoveListener(OnToggled);
            onValueChanged.AddListener(OnToggled);

            ApplyLabel();
            // Repaints for the current state, snapping unless animateOnEnable is set.
            DoStateTransition(currentSelectionState, instant: !animateOnEnable);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Unsubscribes so the listener added in OnEnable is not left attached while disabled.
            onValueChanged.RemoveListener(OnToggled);
        }

        private void OnToggled(bool _)
        {
            ApplyLabel();
            DoStateTransition(currentSelectionState, instant: false);
        }

        private void ApplyLabel()
        {
            if (tmpText)
                tmpText.text = isOn ? onText : offText;
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            if (!IsActive() || background == null)
                return;

            var cb = colors;

            // Any state not listed, including Normal, falls through to normalColor.
            var stateColor = state switch
            {
                SelectionState.Highlighted => cb.highlightedColor,
                SelectionState.Pressed => cb.pressedColor,
                SelectionState.Selected => cb.selectedColor,
                SelectionState.Disabled => cb.disabledColor,
                _ => cb.normalColor
            };

            var onOffBase = isOn ? onBaseColor : offBaseColor;

            // Apply Unity's colorBlock multiplier + your per-state base color on top
            var finalColor = MultiplyColors(stateColor, onOffBase) * cb.colorMultiplier;

            // Preserve alpha properly
            finalColor.a = (stateColor.a * onOffBase.a) * cb.colorMultiplier;

            // A zero or negative fadeDuration sets the color directly; otherwise the fade ignores
            // time scale, so it still runs while the game is paused.
            if (instant || cb.fadeDuration <= 0f)
                background.color = finalColor;
            else
                background.CrossFadeColor(finalColor, cb.fadeDuration, ignoreTimeScale: true, useAlpha: true);
        }

        private static Color MultiplyColors(Color a, Color b) => new Color(
            a.r * b.r,
            a.g * b.g,
            a.b * b.b,
            a.a * b.a
        );
    }
}
