using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.UI
{
    /// <summary>Theming (009): UIStyleManager.SetTheme restyles the Styled* components; UIStyle's palette colours the styled buttons.</summary>
    [Collection("Engine")]
    public class ThemingTests : UiScene
    {
        static T Style<T>(string variant, System.Action<T> fill) where T : ScriptableObject
        {
            var s = ScriptableObject.CreateInstance<T>();
            typeof(T).GetField("variant").SetValue(s, variant);
            fill(s);
            return s;
        }

        static UITheme Theme(string key, Color c, TMP_FontAsset font)
        {
            var theme = ScriptableObject.CreateInstance<UITheme>();
            theme.themeKey = key;
            theme.textStyles = new[] { Style<TextStyle>("default", s => { s.textColor = c; s.fontAsset = font; }) };
            theme.backgroundStyles = new[] { Style<BackgroundStyle>("default", s => { s.fillColor = c; s.bottomFillColor = c * 0.5f; }) };
            theme.buttonStyles = new[] { Style<ButtonStyle>("default", s => { var cb = ColorBlock.defaultColorBlock; cb.normalColor = c; s.colors = cb; s.fontAsset = font; }) };
            theme.sliderStyles = new[] { Style<SliderStyle>("default", s => { s.fillColor = c; s.backgroundColor = c * 0.5f; }) };
            theme.inputStyles = new[] { Style<InputFieldStyle>("default", s => { s.textNormal = c; s.textSelected = Color.red; s.fontAsset = font; s.selectionColor = c; }) };
            theme.dropdownStyles = new[] { Style<DropdownStyle>("default", s => { s.textNormal = c; s.buttonNormal = c; s.itemSelectedColor = c; s.fontAsset = font; }) };
            theme.colorPickerStyles = new[] { Style<ColorPickerStyle>("default", s => s.fillColor = c) };
            return theme;
        }

        static readonly Color light = new Color(0.9f, 0.9f, 0.9f), dark = new Color(0.1f, 0.1f, 0.1f);

        static void Manager(string key, params UITheme[] themes)
        {
            var go = new GameObject("Styles");
            go.SetActive(false);
            var manager = go.AddComponent<UIStyleManager>();
            Set(manager, "themes", themes);
            manager.CurrentKey = key;
            go.SetActive(true);
        }

        [Fact]
        public void SetThemeRestylesEveryStyledComponent()
        {
            var darkFont = ScriptableObject.CreateInstance<TMP_FontAsset>();
            Manager("light", Theme("light", light, null), Theme("dark", dark, darkFont));
            var text = Node("Title").AddComponent<TextMeshProUGUI>();
            text.gameObject.AddComponent<StyledText>();
            var background = Node("Background").AddComponent<Image>();
            background.gameObject.AddComponent<StyledBackgroundImage>();
            var gradient = Node("Gradient").AddComponent<RoundedVerticalGradientImageWithBorder>();
            gradient.gameObject.AddComponent<StyledBackgroundGradient>();
            var button = Node("Button").AddComponent<Button>();
            Node("Label", button.transform).AddComponent<TextMeshProUGUI>();
            button.gameObject.AddComponent<StyledSelectable>();
            var slider = Node("Slider");
            slider.SetActive(false);
            var fill = Node("Fill", slider.transform).AddComponent<Image>();
            Set(slider.AddComponent<StyledSlider>(), "fillImage", fill);
            slider.SetActive(true);
            var input = Node("Input").AddComponent<TMP_InputField>();
            input.textComponent = Node("Text", input.transform).AddComponent<TextMeshProUGUI>();
            input.gameObject.AddComponent<StyledInputField>();
            var dropdownGo = Node("Dropdown");
            dropdownGo.SetActive(false);
            var dropdown = dropdownGo.AddComponent<TMP_Dropdown>();
            dropdown.captionText = Node("Caption", dropdownGo.transform).AddComponent<TextMeshProUGUI>();
            dropdown.itemText = Node("ItemText", dropdownGo.transform).AddComponent<TextMeshProUGUI>();
            var arrow = Node("Arrow", dropdownGo.transform).AddComponent<Image>();
            var styledDropdown = dropdownGo.AddComponent<StyledDropdown>();
            Set(styledDropdown, "item", Node("Item", dropdownGo.transform).AddComponent<Toggle>());
            Set(styledDropdown, "button", arrow);
            Set(styledDropdown, "selectedItemImage", Node("Check", dropdownGo.transform).AddComponent<Image>());
            dropdownGo.SetActive(true);
            var pickerGo = Node("Picker");
            pickerGo.SetActive(false);
            pickerGo.AddComponent<ColorPicker>();
            var pickerBackground = Node("Back", pickerGo.transform).AddComponent<Image>();
            pickerGo.AddComponent<ColorPickerValue>();
            Set(pickerGo.AddComponent<StyledColorPicker>(), "backgroundImage", pickerBackground);
            pickerGo.SetActive(true);
            Assert.Equal(light, text.color);
            Assert.Equal(light, background.color);

            UIStyleManager.Instance.SetTheme("dark");
            Assert.Equal(dark, text.color);
            Assert.Same(darkFont, text.font);
            Assert.Equal(dark, background.color);
            Assert.Equal(dark, gradient.bgTop);
            Assert.Equal(dark * 0.5f, gradient.bgBottom);
            Assert.Equal(dark, button.colors.normalColor);
            Assert.Same(darkFont, button.GetComponentInChildren<TMP_Text>().font);
            Assert.Equal(dark, fill.color);
            Assert.Equal(dark, input.textComponent.color);
            Assert.Same(darkFont, input.textComponent.font);
            Assert.Equal(dark, dropdown.captionText.color);
            Assert.Equal(dark, arrow.color);
            Assert.Same(darkFont, dropdown.itemText.font);
            Assert.Equal(dark, pickerBackground.color);

            new GameObject("EventSystem").AddComponent<EventSystem>();
            input.Select();
            Assert.Equal(Color.red, input.textComponent.color);
        }

        [Fact]
        public void AVariantMissingFromTheThemeFallsBackToDefault()
        {
            var theme = Theme("light", light, null);
            theme.backgroundStyles = new[] { theme.backgroundStyles[0], Style<BackgroundStyle>("panel", s => s.fillColor = Color.blue) };
            Manager("light", theme);
            var panel = Node("Panel").AddComponent<Image>();
            var styled = panel.gameObject.AddComponent<StyledBackgroundImage>();
            styled.SetVariant("panel");
            Assert.Equal(Color.blue, panel.color);
            styled.SetVariant("warning");
            Assert.Equal(light, panel.color);
        }

        [Fact]
        public void StyledButtonsTakeTheirColoursFromTheDefaultPaletteAndShowSelection()
        {
            var go = Node("Item");
            go.SetActive(false);
            var button = go.AddComponent<StyledSelectableButton>();
            button.style = ElementStyle.ITEM;
            var label = Node("Label", go.transform).AddComponent<TextMeshProUGUI>();
            go.SetActive(true);
            Assert.Equal(Color.white, button.colors.normalColor);
            Assert.Equal(new Color(0.8f, 0.8f, 0.8f), button.colors.highlightedColor);

            int selections = 0;
            button.onSelected.AddListener(() => selections++);
            button.OnPointerClick(Pointer);
            button.OnPointerClick(Pointer);
            Assert.Equal(1, selections);
            Assert.Equal(UIStyle.instance.GetColorBlock(ElementStyle.SELECTED).normalColor, button.colors.normalColor);
            button.selected = false;
            Assert.Equal(Color.white, button.colors.normalColor);
            Assert.Equal(Color.black, label.color);
        }
    }
}
