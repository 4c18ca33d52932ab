/*
 * Colours the assigned background Image with the fillColor of the theme's colour-picker style for
 * this variant. Nothing changes when no style is found or no image is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(ColorPickerValue))]
    public class StyledColorPicker : StylableBase
    {
        [SerializeField]
        private Image backgroundImage;
        
        public override void ApplyStyle()
        {
            var style = UIStyleManager.Instance.CurrentTheme.GetColorPickerStyle(variant);

            if (style != null && backgroundImage != null)
            {
                backgroundImage.color = style.fillColor;
            }
        }
    }
}
