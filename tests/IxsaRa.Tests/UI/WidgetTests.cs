using System.Collections.Generic;
using System.Linq;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.UI
{
    /// <summary>Other widgets of 009: toggle variants, colour picker, auto-resizing scroll view, annotation line.</summary>
    [Collection("Engine")]
    public class WidgetTests : UiScene
    {
        [Fact]
        public void UITextShowsAtMostOneUpdatePerTenthOfASecond()
        {
            var go = Node("Status");
            go.SetActive(false);
            var label = Node("Label", go.transform).AddComponent<TextMeshProUGUI>();
            var text = Offline(go.AddComponent<UIText>());
            go.SetActive(true);
            var shown = new List<string>();
            text.textChanged.AddListener(shown.Add);

            text.SetText("1");
            text.SetText("2");
            text.SetText("3");
            Assert.Equal("1", label.text);
            Assert.Equal("3", text.GetText());
            Frames(6);
            Assert.Equal("3", label.text);
            Assert.Equal(new[] { "1", "3" }, shown);
        }

        [Fact]
        public void ToggleButtonTintsByStateAndOnOffAndSwapsItsLabel()
        {
            var go = Node("Mute");
            go.SetActive(false);
            var background = go.AddComponent<Image>();
            var toggle = go.AddComponent<ToggleButton>();
            var label = Node("Label", go.transform).AddComponent<TextMeshProUGUI>();
            Set(toggle, "tmpText", label);
            Set(toggle, "onBaseColor", new Color(0.5f, 1f, 0.5f));
            var cb = ColorBlock.defaultColorBlock;
            cb.fadeDuration = 0f;
            cb.highlightedColor = new Color(0.5f, 0.5f, 0.5f);
            toggle.colors = cb;
            go.SetActive(true);
            Assert.Equal("Off", label.text);
            Assert.Equal(Color.white, background.color);

            toggle.isOn = true;
            Assert.Equal("On", label.text);
            Assert.Equal(new Color(0.5f, 1f, 0.5f), background.color);
            toggle.OnPointerEnter(Pointer);
            Assert.Equal(new Color(0.25f, 0.5f, 0.25f), background.color);
        }

        [Fact]
        public void ToggleTextSwitcherAndToggleHoverFollowTheToggle()
        {
            var go = Node("Grid");
            go.SetActive(false);
            var toggle = go.AddComponent<Toggle>();
            var text = Node("Label", go.transform).AddComponent<TextMeshProUGUI>();
            var switcher = go.AddComponent<ToggleTextSwitcher>();
            Set(switcher, "targetText", text);
            switcher.onText = "Grid shown";
            var hover = go.AddComponent<ToggleHover>();
            var image = go.AddComponent<Image>();
            Sprite normal = Resources.Load<Sprite>("UI/grid"), lit = Resources.Load<Sprite>("UI/grid_hover");
            Set(hover, "toggleImage", image);
            Set(hover, "normalImage", normal);
            Set(hover, "hoverImage", lit);
            go.SetActive(true);
            Assert.Equal("Off", text.text);

            toggle.OnPointerClick(Pointer);
            Assert.Equal("Grid shown", text.text);
            hover.OnPointerEnter(Pointer);
            Assert.Same(lit, image.sprite);
            hover.OnPointerExit(Pointer);
            Assert.Same(normal, image.sprite);
        }

        [Fact]
        public void ToggleOnDownFlipsOnPressIgnoresClicksAndRepeatsWithinHalfASecond()
        {
            var toggle = Node("Pin").AddComponent<ToggleOnDown>();
            Frames(30);
            toggle.OnPointerDown(Pointer);
            toggle.OnPointerClick(Pointer);
            Assert.True(toggle.isOn);
            Frames(10);
            toggle.OnPointerDown(Pointer);
            Assert.True(toggle.isOn);
            Frames(20);
            toggle.OnPointerDown(Pointer);
            Assert.False(toggle.isOn);
        }

        [Fact]
        public void ColorPickerMarksThePickedSwatch()
        {
            var picker = Node("Picker");
            picker.SetActive(false);
            var markers = new Dictionary<Color, GameObject>();
            foreach (var c in new[] { Color.red, Color.blue })
            {
                var swatch = Node(c.ToString(), picker.transform);
                var cb = ColorBlock.defaultColorBlock;
                cb.normalColor = c;
                swatch.AddComponent<Button>().colors = cb;
                var marker = Node("Selected", swatch.transform);
                marker.SetActive(false);
                swatch.AddComponent<ColorPickerButtonsRegisteration>().selectionGameObject = markers[c] = marker;
            }
            var colorPicker = picker.AddComponent<ColorPicker>();
            picker.SetActive(true);
            var picked = new List<Color>();
            colorPicker.onValueChanged.AddListener(picked.Add);
            Assert.Equal(Color.clear, colorPicker.GetValue());

            colorPicker.SetValue(Color.red);
            colorPicker.SetValueWithoutNotify(Color.blue);
            Assert.Equal(Color.blue, colorPicker.GetValue());
            Assert.False(markers[Color.red].activeSelf);
            Assert.True(markers[Color.blue].activeSelf);
            Assert.Equal(new[] { Color.red }, picked);
            colorPicker.SetValue(Color.green);
            Assert.Equal(Color.blue, colorPicker.GetValue());
        }

        [Fact]
        public void AutoResizeScrollViewHeightFollowsItsContentUpToTheParent()
        {
            var menu = Node("Menu");
            ((RectTransform)menu.transform).sizeDelta = new Vector2(300, 500);
            var panel = Node("List", menu.transform);
            panel.SetActive(false);
            var scroll = Node("Scroll", panel.transform).AddComponent<ScrollRect>();
            scroll.content = (RectTransform)Node("Content", scroll.transform).transform;
            scroll.verticalScrollbar = Node("Scrollbar", scroll.transform).AddComponent<Scrollbar>();
            var auto = panel.AddComponent<AutoResizeScrollView>();
            panel.SetActive(true);
            var layout = panel.GetComponent<LayoutElement>();

            scroll.content.sizeDelta = new Vector2(300, 320);
            Frames(1);
            Assert.Equal(320, layout.preferredHeight);
            Assert.False(scroll.vertical);
            Assert.False(scroll.verticalScrollbar.gameObject.activeSelf);
            Assert.NotNull(scroll.content.GetComponent<ContentSizeFitter>());

            scroll.content.sizeDelta = new Vector2(300, 900);
            Frames(1);
            Assert.Equal(500, layout.preferredHeight);
            Assert.True(scroll.vertical);
            Assert.True(scroll.verticalScrollbar.gameObject.activeSelf);
            Assert.Equal(0f, scroll.verticalNormalizedPosition);
        }

        [Fact]
        public void LineRendererUpdateDrawsFromTheAnchorToTheNearestPoint()
        {
            var label = new GameObject("Label");
            label.transform.position = new Vector3(0, 2, 0);
            var line = label.AddComponent<LineRenderer>();
            var updater = label.AddComponent<LineRendererUpdate>();
            updater.anchor = new GameObject("Anchor");
            updater.annotationIntersectionPoint = new List<GameObject> { new GameObject("Far"), new GameObject("Near") };
            updater.annotationIntersectionPoint[0].transform.position = new Vector3(5, 0, 0);
            updater.annotationIntersectionPoint[1].transform.position = new Vector3(0, 1, 0);
            Frames(1);
            Assert.Equal(2, line.positionCount);
            Assert.Equal(Vector3.zero, line.GetPosition(0));
            Assert.Equal(new Vector3(0, 1, 0), line.GetPosition(1));

            updater.anchor.transform.position = new Vector3(4, 0, 0);
            Frames(1);
            Assert.Equal(new Vector3(5, 0, 0), line.GetPosition(1));
        }
    }
}
