/*
 * Colours two assigned Images from the theme's slider style for this variant: fillImage gets
 * fillColor and backgroundImage gets backgroundColor. Each is set only when assigned, so either
 * one can be left empty.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class StyledSlider : StylableBase
    {
        [SerializeField]
        private Image fillImage;
        [SerializeField]
        private Image backgroundImage;

        public override void ApplyStyle()
        {
            var style = UIStyleManager.Instance.CurrentTheme.GetSliderStyle(variant);

            if (style != null)
            {
                if (fillImage != null)
                {
                    fillImage.color = style.fillColor;
                }
                
                if (backgroundImage != null)
                {
                    backgroundImage.color = style.backgroundColor;
                }
            }
        }
    }
}
