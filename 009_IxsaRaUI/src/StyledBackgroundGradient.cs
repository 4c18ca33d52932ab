/*
 * Copies the theme's background style for this variant onto the sibling
 * RoundedVerticalGradientImageWithBorder, with fillColor as the top colour and bottomFillColor as
 * the bottom. It then forces the image to refresh so the new colours show.
 */
using UnityEngine;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(RoundedVerticalGradientImageWithBorder))]
    public class StyledBackgroundGradient : StylableBase
    {
        public override void ApplyStyle()
        {
            var style = UIStyleManager.Instance.CurrentTheme.GetBackgroundStyle(variant);

            if (style != null)
            {
                var image = GetComponent<RoundedVerticalGradientImageWithBorder>();

                image.bgTop = style.fillColor;
                image.bgBottom = style.bottomFillColor;

                image.ForceRefresh();
            }
        }
    }
}
