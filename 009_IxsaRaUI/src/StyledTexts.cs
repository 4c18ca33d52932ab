/*
 * Applies one text style, picked by variant, to each TMP_Text in a serialized list, so several
 * texts share one look through a single component.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace IxsaRa.UI
{
    public class StyledTexts : StylableBase
    {
        [SerializeField]
        private List<TMP_Text> textCompontents;

        public override void ApplyStyle()
        {
            var style = UIStyleManager.Instance.CurrentTheme.GetTextStyle(variant);

            if (style != null)
            {
                foreach (var text in textCompontents)
                {
                    text.color = style.textColor;
                    text.font = style.fontAsset;
                }
            }
        }
    }
}
