/*
 * Checks that element adapters and Bind_* components under an ObjectDataTarget panel carry values
 * both ways between UI controls and a Lamp's properties or transform. Each test builds the panel
 * with Panel() and adds controls through Child(), so their components are configured before they
 * start. SetTarget then hands the Lamp over and pushes its current values into the controls.
 * Afterwards, editing a control writes back to the Lamp and editing the Lamp moves the control.
 * The asserts rely on a fresh Lamp holding the label "Lamp" and brightness 0.5.
 */
using System.Collections.Generic;
using System.Linq;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.UI
{
    /// <summary>Element adapters, Bind_* classes and data views (009) on an ObjectDataTarget panel.</summary>
    [Collection("Engine")]
    public class ElementBindingTests : UiScene
    {
        static ObjectDataTarget Panel()
        {
            var target = new GameObject("Panel").AddComponent<ObjectDataTarget>();
            // Added from code, the component has no serialized event, so one is created before
            // SetTarget is called.
            target.targetUpdated = new UnityEvent<PropertyObject>();
            return target;
        }

        /// <summary>A child built inactive and then switched on, as a scene loads it with its fields set.</summary>
        static GameObject Child(Component parent, string name, System.Action<GameObject> build)
        {
            var go = Node(name, parent.transform);
            // Components added to an inactive GameObject have Awake deferred until activation, so
            // fields set in build, such as propertyName, are already in place when the bindings
            // start.
            go.SetActive(false);
            build(go);
            go.SetActive(true);
            return go;
        }

        [Fact]
        public void DropdownAndSliderAdaptersEditTheTargetBothWays()
        {
            var lamp = Local<Lamp>(new GameObject("Lamp"));
            var panel = Panel();
            TMP_Dropdown dropdown = null;
            Slider slider = null;
            Child(panel, "Label", go =>
            {
                dropdown = go.AddComponent<TMP_Dropdown>();
                // The option order gives the indices Lamp 0, Desk 1 and Hall 2, which the later
                // asserts use.
                dropdown.AddOptions(new List<TMP_Dropdown.OptionData> { new("Lamp"), new("Desk"), new("Hall") });
                go.AddComponent<DropdownStringValue>();
                go.AddComponent<Bind_ElementValue_to_DataTarget>().propertyName = "label";
            });
            Child(panel, "Brightness", go =>
            {
                slider = go.AddComponent<Slider>();
                go.AddComponent<SliderValue>();
                go.AddComponent<Bind_ElementValue_to_DataTarget>().propertyName = "brightness";
            });
            panel.SetTarget(lamp);
            Assert.Equal(0, dropdown.value);
            Assert.Equal(0.5f, slider.value);

            // DropdownStringValue maps index 2 to its option text, so the label becomes "Hall".
            dropdown.value = 2;
            slider.value = 0.125f;
            Assert.Equal("Hall", lamp.label.Get());
            Assert.Equal(0.125f, lamp.brightness.Get());

            // Setting the label moves the dropdown to index 1. labelWrites rises by exactly one,
            // so the dropdown's resulting change is not written back as a second write.
            int writes = lamp.labelWrites;
            lamp.label.Set("Desk");
            Assert.Equal(1, dropdown.value);
            Assert.Equal(writes + 1, lamp.labelWrites);
        }

        [Fact]
        public void RangeSliderEditsARangePropertyAndKeepsItsEndsInOrder()
        {
            var lamp = Local<Lamp>(new GameObject("Lamp"));
            var panel = Panel();
            UIRangeSlider slider = null;
            Child(panel, "Range", go =>
            {
                slider = go.AddComponent<UIRangeSlider>();
                go.AddComponent<RangeSliderValue>();
                go.AddComponent<Bind_ElementValue_to_DataTarget>().propertyName = "range";
            });
            // Set before SetTarget, so the first push shows 0.25 as the slider's minimum.
            lamp.range.Set(new Range<float>(0.25f, 0.5f));
            panel.SetTarget(lamp);
            Assert.Equal(0.25f, slider.GetMinValue());

            // Ends given high first are stored low first: (0.9, 0.1) becomes (0.1, 0.9).
            slider.Set(0.9f, 0.1f, true);
            Assert.Equal(new Range<float>(0.1f, 0.9f), lamp.range.Get());
            // An end below the range is clamped: -3 is stored as 0, giving (0, 0.5).
            slider.Set(-3f, 0.5f, true);
            Assert.Equal(new Range<float>(0f, 0.5f), lamp.range.Get());
        }

        [Fact]
        public void DataViewsShowTheTargetsPropertyAndFollowANewTarget()
        {
            var first = Local<Lamp>(new GameObject("First"));
            var second = Local<Lamp>(new GameObject("Second"));
            second.label.Set("Porch");
            var panel = Panel();
            var text = Child(panel, "Text", go => { go.AddComponent<TextMeshProUGUI>(); go.AddComponent<TextDataView>().propertyName = "label"; }).GetComponent<TMP_Text>();
            var uiText = Child(panel, "UIText", go =>
            {
                Node("Label", go.transform).AddComponent<TextMeshProUGUI>();
                Offline(go.AddComponent<UIText>());
                go.AddComponent<UITextDataView>().propertyName = "label";
            }).GetComponent<UIText>();
            var field = Child(panel, "Field", go =>
            {
                go.AddComponent<TMP_InputField>();
                go.AddComponent<InputFieldValue>();
                // The brightness 0.5 reaches the input field through InputFieldValue as the text
                // "0.5".
                go.AddComponent<ElementDataView>().propertyName = "brightness";
            }).GetComponent<TMP_InputField>();
            Frames(1);

            panel.SetTarget(first);
            Assert.Equal("Lamp", text.text);
            Assert.Equal("Lamp", uiText.GetText());
            Assert.Equal("0.5", field.text);
            // Switching targets re-reads the property, so both views show the second Lamp's
            // "Porch".
            panel.SetTarget(second);
            Assert.Equal("Porch", text.text);
            Assert.Equal("Porch", uiText.GetText());
        }

        [Fact]
        public void Vector3FieldsFollowTheTransformAndMoveOrTurnIt()
        {
            var lamp = Local<Lamp>(new GameObject("Lamp"));
            lamp.transform.localPosition = new Vector3(1, 2, 3);
            var panel = Panel();
            TMP_InputField[] Fields(GameObject go) => new[] { "X", "Y", "Z" }.Select(n => Node(n, go.transform).AddComponent<TMP_InputField>()).ToArray();
            TMP_InputField[] position = null, rotation = null;
            Child(panel, "Position", go => { position = Fields(go); go.AddComponent<Vector3Value>(); go.AddComponent<Bind_Vector3Value_to_TransformLocalPosition>(); });
            Child(panel, "Rotation", go => { rotation = Fields(go); go.AddComponent<Vector3Value>(); go.AddComponent<TransformEditor_Rotation>(); });
            panel.SetTarget(lamp);
            // Each component is shown with four decimals.
            Assert.Equal(new[] { "1.0000", "2.0000", "3.0000" }, position.Select(f => f.text));

            lamp.transform.localPosition = new Vector3(4, 5, 6);
            // No event announces the transform change, yet the field shows 4.0000 after one frame,
            // so the binding reads the transform during frame updates.
            Frames(1);
            Assert.Equal("4.0000", position[0].text);

            position[1].text = "7";
            rotation[1].text = "90";
            Frames(1);
            // Only the edited Y component changes; X and Z keep the 4 and 6 from the last read.
            Assert.Equal(new Vector3(4, 7, 6), lamp.transform.localPosition);
            // Typing 90 into the rotation's Y field sets the local Euler y angle, compared to
            // three decimal places.
            Assert.Equal(90f, lamp.transform.localEulerAngles.y, 3);
        }
    }
}
