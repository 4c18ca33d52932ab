/*
 * Groups one array of style assets per control kind under a themeKey, which UIStyleManager matches
 * when it switches themes. Every getter returns the first style whose variant equals the requested
 * key, or else the first one keyed "default", or null when neither exists. The Styled components
 * treat a null style as nothing to apply.
 */
using UnityEngine;
using System;

namespace IxsaRa.UI
{
    [CreateAssetMenu(fileName = "UITheme", menuName = "UI/Theme")]
    public class UITheme : ScriptableObject
    {
        /// <summary>
        /// Compared with == against the key given to UIStyleManager.SetTheme, so case and spacing
        /// must match exactly.
        /// </summary>
        public string themeKey = "light";

        public ButtonStyle[] buttonStyles;
        public InputFieldStyle[] inputStyles;
        public SliderStyle[] sliderStyles;
        public ColorPickerStyle[] colorPickerStyles;
        public DropdownStyle[] dropdownStyles;
        public TextStyle[] textStyles;
        public BackgroundStyle[] backgroundStyles;

        public ButtonStyle GetButtonStyle(string variant)
        {
            // Array.Find returns the first match, so when one array has duplicate variants the
            // earlier element wins. For example, asking for "primary" in an array that holds only
            // "default" returns the default style. A null array makes Array.Find throw
            // ArgumentNullException instead of returning null.
            var style = Array.Find(buttonStyles, s => s.variant == variant);

            if (style == null)
            {
                style = Array.Find(buttonStyles, s => s.variant == "default");
            }

            return style;
        }

        public InputFieldStyle GetInputFieldStyle(string variant)
        {
            var style = Array.Find(inputStyles, s => s.variant == variant);

            if (style == null)
            {
                style = Array.Find(inputStyles, s => s.variant == "default");
            }

            return style;
        }

        public SliderStyle GetSliderStyle(string variant)
        {
            var style = Array.Find(sliderStyles, s => s.variant == variant);

            if (style == null)
            {
                style = Array.Find(sliderStyles, s => s.variant == "default");
            }

            return style;
        }

        public ColorPickerStyle GetColorPickerStyle(string variant)
        {
            var style = Array.Find(colorPickerStyles, s => s.variant == variant);

            if (style == null)
            {
                style = Array.Find(colorPickerStyles, s => s.variant == "default");
            }

            return style;
        }

        public DropdownStyle GetDropdownStyle(string variant)
        {
            var style = Array.Find(dropdownStyles, s => s.variant == variant);

            if (style == null)
            {
                style = Array.Find(dropdownStyles, s => s.variant == "default");
            }

            return style;
        }

        public TextStyle GetTextStyle(string variant)
        {
            var style = Array.Find(textStyles, s => s.variant == variant);

            if (style == null)
            {
                style = Array.Find(textStyles, s => s.variant == "default");
            }

            return style;
        }

        public BackgroundStyle GetBackgroundStyle(string variant)
        {
            var style = Array.Find(backgroundStyles, s => s.variant == variant);

            if (style == null)
            {
                style = Array.Find(backgroundStyles, s => s.variant == "default");
            }

            return style;
        }
    }
}
