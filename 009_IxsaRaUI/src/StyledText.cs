/*
 * Sets the colour and font of the sibling TMP_Text from the theme's text style for this variant,
 * and leaves the text unchanged when no style is found.
 */
using TMPro;
using UnityEngine;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(TMP_Text))]
    public class StyledText : StylableBase
    {
        public override void ApplyStyle()
        {
            var style = UIStyleManager.Instance.CurrentTheme.GetTextStyle(variant);

            if (style != null)
            {
                var text = GetComponent<TMP_Text>();

                text.color = style.textColor;
                text.font = style.fontAsset;
            }
        }
    }
}
