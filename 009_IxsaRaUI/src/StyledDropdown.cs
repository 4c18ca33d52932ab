/*
 * Styles a TMP_Dropdown from the theme's dropdown style and keeps its caption text and arrow
 * button image coloured to match its interaction state. ApplyStyle caches the dropdown and the
 * style, copies the colour blocks, the selected-item tint and the font, and then calls
 * UpdateColor. The pointer and selection callbacks set the hovered and selected flags and call
 * UpdateColor again, as do OnEnable and OnDisable.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(TMP_Dropdown))]
    public class StyledDropdown : StylableBase, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        private TMP_Dropdown input;
        /// <summary>
        /// Its ColorBlock is replaced with the style's itemColors, so the options in the opened
        /// list take those colours.
        /// </summary>
        [SerializeField]
        private Selectable item;
        [SerializeField]
        private Image button;
        [SerializeField]
        private Image selectedItemImage;
        /// <summary>
        /// Stays null until ApplyStyle finds a style, and input is assigned in that same call, so
        /// once this is set UpdateColor can rely on input.
        /// </summary>
        private DropdownStyle style;

        private bool hovered;
        private bool selected;

        public override void ApplyStyle()
        {
            input = GetComponent<TMP_Dropdown>();
            style = UIStyleManager.Instance.CurrentTheme.GetDropdownStyle(variant);

            if (style != null)
            {
                input.colors = style.colors;
                item.colors = style.itemColors;
                selectedItemImage.color = style.itemSelectedColor;

                input.captionText.font = style.fontAsset;
                input.itemText.font = style.fontAsset;
            }

            UpdateColor();
        }

        private void OnEnable()
        {
            // If the gameObject is disabled and then enabled for some reason,
            // These have to be called again to ensure the right colors
            UpdateColor();
        }

        private void OnDisable()
        {
            UpdateColor();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            hovered = true;
            UpdateColor();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hovered = false;
            UpdateColor();
        }

        public void OnSelect(BaseEventData eventData)
        {
            selected = true;
            UpdateColor();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            selected = false;
            UpdateColor();
        }

        private void UpdateColor()
        {
            // OnEnable or a pointer event can arrive before ApplyStyle has run, and then nothing
            // is coloured.
            if (style == null)
            {
                return;
            }

            Color bColor, textColor;

            // Priority runs disabled, then selected, then hovered, then normal. For example, a
            // dropdown that is both hovered and selected gets the selected colours, and a
            // non-interactable one gets the disabled colours whatever the flags say.
            if (!input.interactable)
            {
                textColor = style.textDisabled;
                bColor = style.buttonDisabled;
            }
            else if (selected)
            {
                textColor = style.textSelected;
                bColor = style.buttonSelected;
            }
            else if (hovered)
            {
                textColor = style.textHighlighted;
                bColor = style.buttonHighlighted;
            }
            else
            {
                textColor = style.textNormal;
                bColor = style.buttonNormal;
            }

            this.input.captionText.color = textColor;
            this.button.color = bColor;
        }
    }
}
