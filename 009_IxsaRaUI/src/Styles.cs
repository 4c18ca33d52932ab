/*
 * Defines the style assets a theme is built from, one ScriptableObject type per kind of control,
 * each creatable from the asset menu. Every style carries a variant key. UITheme looks styles up
 * by that key and falls back to the one keyed "default", so that value marks the fallback style in
 * each array.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    [CreateAssetMenu(menuName = "UI/Style/Background", fileName = "BackgroundStyle")]
    public class BackgroundStyle : ScriptableObject
    {
        public Color fillColor;
        /// <summary>
        /// Read only by the gradient background, as its bottom colour; the flat image background
        /// uses just fillColor.
        /// </summary>
        public Color bottomFillColor;

        public string variant = "default";
    }

    [CreateAssetMenu(menuName = "UI/Style/Button", fileName = "ButtonStyle")]
    public class ButtonStyle : ScriptableObject
    {
        public ColorBlock colors;
        public TMPro.TMP_FontAsset fontAsset;
        public string variant = "default";
    }

    [CreateAssetMenu(menuName = "UI/Style/InputField", fileName = "InputFieldStyle")]
    public class InputFieldStyle : ScriptableObject
    {
        public Color textNormal;
        public Color textHighlighted;
        public Color textPressed;
        public Color textSelected;
        public Color textDisabled;

        public TMPro.TMP_FontAsset fontAsset;
        public Color selectionColor;

        /// <summary>
        /// When false, StyledInputField leaves the input's own ColorBlock alone and applies only
        /// the text colours, selection colour and font.
        /// </summary>
        public bool useColorBlock;
        public ColorBlock colors;

        public string variant = "default";
    }

    [CreateAssetMenu(menuName = "UI/Style/Slider", fileName = "SliderStyle")]
    public class SliderStyle : ScriptableObject
    {
        public Color fillColor;
        public Color backgroundColor;

        public string variant = "default";
    }

    /// <summary>
    /// Has its own menu path and file name, so it gets a separate entry in the
    /// create menu.
    /// </summary>
    [CreateAssetMenu(menuName = "UI/Style/ColorPicker", fileName = "ColorPickerStyle")]
    public class ColorPickerStyle : ScriptableObject
    {
        public Color fillColor;

        public string variant = "default";
    }

    [CreateAssetMenu(menuName = "UI/Style/Dropdown", fileName = "DropdownStyle")]
    public class DropdownStyle : ScriptableObject
    {
        // Dropdown
        public ColorBlock colors;
        /// <summary>
        /// Goes onto the Selectable assigned as item in StyledDropdown.
        /// </summary>
        public ColorBlock itemColors;

        public Color textNormal;
        public Color textHighlighted;
        public Color textPressed;
        public Color textSelected;
        public Color textDisabled;

        public TMPro.TMP_FontAsset fontAsset;

        // Arrow button
        public Color buttonNormal;
        public Color buttonHighlighted;
        public Color buttonPressed;
        public Color buttonSelected;
        public Color buttonDisabled;

        /// <summary>
        /// Colour for the Image assigned as selectedItemImage in StyledDropdown.
        /// </summary>
        public Color itemSelectedColor;

        public string variant = "default";
    }

    [CreateAssetMenu(menuName = "UI/Style/Text", fileName = "TextStyle")]
    public class TextStyle : ScriptableObject
    {
        public TMPro.TMP_FontAsset fontAsset;
        public Color textColor;

        public string variant = "default";
    }
}
