/*
 * Tints the sibling Image with the fillColor of the theme's background style for this variant;
 * bottomFillColor is not read here, so the result is a flat colour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(Image))]
    public class StyledBackgroundImage : StylableBase
    {
        public override void ApplyStyle()
        {
            var style = UIStyleManager.Instance.CurrentTheme.GetBackgroundStyle(variant);

            if (style != null)
            {
                var image = GetComponent<Image>();

                image.color = style.fillColor;
            }
        }
    }
}
