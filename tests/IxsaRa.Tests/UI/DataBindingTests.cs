using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.UI
{
    /// <summary>Property editor and data binding (009): editors opened from EditableBehaviour edit a PropertyObject both ways.</summary>
    [Collection("Engine")]
    public class DataBindingTests : UiScene
    {
        /// <summary>The lamp's editor prefab: an ObjectDataTarget with one editor per property.</summary>
        static GameObject EditorPrefab()
        {
            var root = Prefab("LampEditor");
            root.AddComponent<ObjectDataTarget>().targetUpdated = new UnityEvent<PropertyObject>();
            var label = Node("Label", root.transform);
            label.AddComponent<TextEditor>().propertyName = "label";
            var on = Node("On", root.transform);
            on.AddComponent<BoolEditor>().propertyName = "on";
            var brightness = Node("Brightness", root.transform);
            brightness.AddComponent<FloatEditor>().propertyName = "brightness";
            var caption = Node("Caption", root.transform);
            Node("Field", caption.transform).AddComponent<TMP_InputField>();
            Offline(caption.AddComponent<UIInputField>());
            caption.AddComponent<StringEditor>().propertyName = "label";
            return root;
        }

        Lamp LampWithEditor(out EditableBehaviour editable)
        {
            var lamp = Local<Lamp>(new GameObject("Lamp"));
            editable = lamp.gameObject.AddComponent<EditableBehaviour>();
            editable.EditorPrefab = EditorPrefab();
            editable.targetUpdatedEvent = new UnityEvent<PropertyObject>();
            Frames(1);
            return lamp;
        }

        [Fact]
        public void OpenEditorShowsTheObjectsPropertiesAndEditsChangeThem()
        {
            var lamp = LampWithEditor(out var editable);
            PropertyObject announced = null;
            editable.targetUpdatedEvent.AddListener(t => announced = t);

            GameObject editor = editable.OpenEditor();
            Assert.Same(editor, editable.OpenEditor());
            Assert.Same(lamp, announced);
            Assert.Same(lamp.transform, editor.transform.parent);
            var label = editor.transform.Find("Label").GetComponent<TMP_InputField>();
            var on = editor.transform.Find("On").GetComponent<Toggle>();
            var brightness = editor.transform.Find("Brightness").GetComponent<Slider>();
            Assert.Equal("Lamp", label.text);
            Assert.True(on.isOn);
            Assert.Equal(0.5f, brightness.value);

            label.text = "Desk lamp";
            on.isOn = false;
            brightness.value = 0.25f;
            Assert.Equal("Desk lamp", lamp.label.Get());
            Assert.False(lamp.on.Get());
            Assert.Equal(0.25f, lamp.brightness.Get());
            // The networked caption field (StringEditor) followed the label through the object.
            Frames(10);
            Assert.Equal("Desk lamp", editor.transform.Find("Caption").GetComponent<UIInputField>().GetText());
        }

        [Fact]
        public void ChangesOfTheObjectShowInTheEditorWithoutBeingWrittenBack()
        {
            var lamp = LampWithEditor(out var editable);
            var editor = editable.OpenEditor();
            var label = editor.transform.Find("Label").GetComponent<TMP_InputField>();
            int edits = 0;
            label.onValueChanged.AddListener(_ => edits++);
            int writes = lamp.labelWrites;

            lamp.label.Set("Floor lamp");
            Assert.Equal("Floor lamp", label.text);
            Assert.Equal(0, edits);
            Assert.Equal(writes + 1, lamp.labelWrites);

            lamp.brightness.Set(0.75f);
            Assert.Equal(0.75f, editor.transform.Find("Brightness").GetComponent<Slider>().value);

            // Typing the value the object already has writes nothing.
            label.text = "Floor lamp";
            Assert.Equal(writes + 1, lamp.labelWrites);
        }

        [Fact]
        public void OpenEditorWithoutPrefabReturnsNull()
        {
            var lamp = Local<Lamp>(new GameObject("Lamp"));
            Assert.Null(lamp.gameObject.AddComponent<EditableBehaviour>().OpenEditor());
        }

        [Fact]
        public void ObjectReferenceDataTargetFindsItsObjectByUidAndLateEditorsGetItAtOnce()
        {
            var lamp = Local<Lamp>(new GameObject("Lamp"));
            lamp.uid.Set("lamp-1");
            var panel = new GameObject("Panel");
            var target = Node("Target", panel.transform).AddComponent<ObjectReferenceDataTarget>();
            target.targetUpdated = new UnityEvent<PropertyObject>();
            Local<NetworkBehaviourCollection>(panel);
            Frames(1);

            target.targetUid.Set("lamp-1");
            Assert.Same(lamp, target.GetTarget());

            // An editor added afterwards is handed the target during its Awake.
            var label = Node("Label", target.transform);
            label.SetActive(false);
            var field = label.AddComponent<TMP_InputField>();
            label.AddComponent<TextEditor>().propertyName = "label";
            label.SetActive(true);
            Assert.Equal("Lamp", field.text);
            field.text = "Hall";
            Assert.Equal("Hall", lamp.label.Get());
        }
    }
}
