using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    /// <summary>
    /// Themes an input field and drives its text colour from hover, selection and interactable
    /// state.
    /// </summary>
    [RequireComponent(typeof(TMP_InputField))]
    public class StyledInputField : StylableBase, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        private TMP_InputField input;
        private InputFieldStyle style;

        private bool hovered;
        private bool selected;

        public override void ApplyStyle()
        {
            input = GetComponent<TMP_InputField>();
            style = UIStyleManager.Instance.CurrentTheme.GetInputFieldStyle(variant);

            if (style != null)
            {
                input.selectionColor = style.selectionColor;
                input.textComponent.font = style.fontAsset;

                // When off, the field keeps the colour block set on the component itself.
                if (style.useColorBlock)
                {
                    input.colors = style.colors;
                }
            }

            UpdateTextColor();
        }

        private void OnEnable()
        {
            UpdateTextColor();
        }

        private void OnDisable()
        {
            UpdateTextColor();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            hovered = true;
            UpdateTextColor();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hovered = false;
            UpdateTextColor();
        }

        public void OnSelect(BaseEventData eventData)
        {
            selected = true;
            UpdateTextColor();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            selected = false;
            UpdateTextColor();
        }

        // This is a bit of a hack, since the caret blink coroutine gets disabled
        // with the colors of a non interactable TMP_InputField.
        // This might be a bug and only effect new textComponents, but with the disabled
        // gameobjects having the input fields in the scene, we need to make sure they
        // exists at runtime and are disabled
        private void UpdateTextColor()
        {
            // Can run from OnEnable before ApplyStyle has set input or style, so it exits until
            // both exist.
            if (this.input == null || this.style == null || this.input.textComponent == null)
            {
                return;
            }

            Color textColor;

            // Same priority as the dropdown: disabled, selected, hovered, normal; textPressed is
            // not used.
            if (!input.interactable)
            {
                textColor = style.textDisabled;
            }
            else if (selected)
            {
                textColor = style.textSelected;
            }
            else if (hovered)
            {
                textColor = style.textHighlighted;
            }
            else
            {
                textColor = style.textNormal;
            }

            this.input.textComponent.color = textColor;
        }
    }
}
