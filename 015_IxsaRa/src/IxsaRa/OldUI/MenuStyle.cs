/*
 * Serializable set of font and color values for menus, shown in the inspector under grouped
 * headers. It holds data only and has no behavior.
 */
using UnityEngine;
using TMPro;

namespace IxsaRa.OldUI
{
    /// <summary>
    /// Class to define the style of a menu such as backgroundcolor and fonts
    /// </summary>
    [System.Serializable]
    public class MenuStyle : PropertyAttribute
    {
        [Header("Text Settings")]
        public TMP_FontAsset font;

        [Header("General Settings")]
        public Color backgroundColor = new Color(0f, .3019608f, .4431373f, 1f);

        [Header("Item Settings")]
        public Color itemNormalColor = Color.white;
        public Color itemHighlightedColor = Color.magenta;
        public Color itemPressedColor = Color.yellow;
        public Color itemSelectedColor = Color.green;
        /// <summary>
        /// Light grey at about half opacity.
        /// </summary>
        public Color itemDisabledColor = new Color(.7843137f, .7843137f, .7843137f, .5019608f);
        public Color labelFontColor = Color.black;
        public Color itemFontColor = Color.black;
    }
}
