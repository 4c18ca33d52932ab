/*
 * Applies the theme's button style for this variant to any Selectable by replacing its ColorBlock.
 * It also gives the style's font to the first TMP_Text found on the Selectable or under it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(Selectable))]
    public class StyledSelectable : StylableBase
    {
        public override void ApplyStyle()
        {
            var style = UIStyleManager.Instance.CurrentTheme.GetButtonStyle(variant);

            if (style != null)
            {
                var button = GetComponent<Selectable>();
                button.colors = style.colors;
                // Sets the font only when a child TMP_Text exists.
                var text = button.GetComponentInChildren<TMPro.TMP_Text>();
                if (text != null)
                    text.font = style.fontAsset;
            }
        }
    }
}
