/*
 * A styled button that becomes selected on its first click, firing onSelected once and repainting
 * itself with the style's SELECTED colors. Setting selected to false restores the colors of its
 * regular style.
 */
using UnityEngine;
using IxsaRa.UI;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    public class StyledSelectableButton : UIStyledButton
    {
        public UnityEvent onSelected = new UnityEvent();


        // Setter is needed to change graphics of the button
        private bool _selected;

        public bool selected
        {
            get
            {
                return _selected;
            }
            // _selected is written before SetSelected runs because SetSelected reads the property,
            // not its argument.
            set
            {
                _selected = value;
                SetSelected(value);
            }
        }

        protected override void Awake()
        {
            base.Awake();

            onClick.AddListener(() =>
            {
                // Clicks on an already selected button do nothing, so onSelected fires only on a
                // false-to-true change made by a click.
                if (!selected)
                {
                    selected = true;
                    onSelected.Invoke();
                }
            });
        }

        protected void SetSelected(bool s)
        {
            if (selected)
            {
                colors = GetStyle().GetColorBlock(ElementStyle.SELECTED);
                if (textComponent)
                {
                    textComponent.color = GetStyle().GetTextColor(ElementStyle.SELECTED);
                }
            }
            else
            {
                colors = GetStyle().GetColorBlock(style);
                if (textComponent)
                {
                    textComponent.color = GetStyle().GetTextColor(style);
                }

            }
        }
    }


}
