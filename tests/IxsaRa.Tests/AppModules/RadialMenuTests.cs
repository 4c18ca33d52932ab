/*
 * Drives the tool selection context menu through a ToolRig: pressing and releasing the
 * ContextMenuKey action, with two frames stepped after each, opens and closes the wheel canvas.
 * Pointer entry and exit are simulated by invoking the button's EventTrigger directly. The tests
 * check that the action under the pointer runs only if the pointer is still on the button at
 * release, and that a focused TMP input field keeps the wheel from opening.
 */
using System.Collections.Generic;
using System.Linq;
using IxsaRa.Core;
using IxsaRa.Example;
using IxsaRa.OldUI;
using IxsaRa.Tests.Tools;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class RadialMenuTests
    {
        [Fact]
        public void HoldingTheMenuKeyOpensTheWheelAndReleasingOverAButtonRunsItsAction()
        {
            using var rig = new ToolRig();
            // The canvas is searched among inactive children too, because it stays disabled until
            // the key is held.
            var canvas = MenuManager.instance.GetComponentsInChildren<NetworkCanvas>(true).First(c => c.name.EndsWith("_ToolSelectionContextMenu"));
            Transform cam = rig.Camera.transform;
            Assert.False(canvas.gameObject.activeSelf);

            rig.Action("ContextMenuKey").Press(); rig.Step(2);
            Assert.True(canvas.gameObject.activeSelf);
            // The wheel's expected spot is half a metre in front of the camera, multiplied by the
            // camera's lossy x scale, so the check also holds for a scaled rig.
            Assert.True(Vector3.Distance(cam.position + cam.forward * 0.5f * cam.lossyScale.x, canvas.transform.position) < 1e-4f);
            // centre, then the scene's tools around the ring (0.14 m out, in canvas units), then "Nav"
            NetworkButton measure = canvas.GetComponentsInChildren<NetworkButton>(true).Single(b => b.name.EndsWith("_2"));
            // The ring offset sits on the button's parent, so the parent's local position is
            // measured, to three decimals.
            Assert.Equal(140f, measure.transform.parent.localPosition.magnitude, 3);
            // the ray pointer reaches the button: the EventSystem reports the pointer entering it
            measure.GetComponent<EventTrigger>().Invoke(EventTriggerType.PointerEnter, new PointerEventData(EventSystem.current));
            rig.Action("ContextMenuKey").Release(); rig.Step(2);

            Assert.True(rig.Tool<MeasurementTool>().enabled);
            Assert.False(canvas.gameObject.activeSelf);
        }

        [Fact]
        public void ReleasingAfterTheRayLeftAButtonRunsNoAction()
        {
            using var rig = new ToolRig();
            var canvas = MenuManager.instance.GetComponentsInChildren<NetworkCanvas>(true).First(c => c.name.EndsWith("_ToolSelectionContextMenu"));
            rig.Action("ContextMenuKey").Press(); rig.Step(2);
            var measure = canvas.GetComponentsInChildren<NetworkButton>(true).Single(b => b.name.EndsWith("_2")).GetComponent<EventTrigger>();
            measure.Invoke(EventTriggerType.PointerEnter, new PointerEventData(EventSystem.current));
            // Exit after enter clears the hovered button, so the release finds nothing to run.
            measure.Invoke(EventTriggerType.PointerExit, new PointerEventData(EventSystem.current));
            rig.Action("ContextMenuKey").Release(); rig.Step(2);

            Assert.False(rig.Tool<MeasurementTool>().enabled);
            Assert.False(canvas.gameObject.activeSelf);
        }

        [Fact]
        public void TheWheelStaysClosedWhileAnInputFieldHasFocus()
        {
            using var rig = new ToolRig();
            var canvas = MenuManager.instance.GetComponentsInChildren<NetworkCanvas>(true).First(c => c.name.EndsWith("_ToolSelectionContextMenu"));
            var form = new GameObject("Form");
            form.SetActive(false);
            var field = new GameObject("Field").AddComponent<TMP_InputField>();
            // The form is inactive while the handler's inputFields list is set through
            // StartScene.Set, so the list is in place before Unity runs the handler's activation
            // code on SetActive(true).
            StartScene.Set(form.AddComponent<InputFieldActivityHandler>(), "inputFields", new List<TMP_InputField> { field });
            form.SetActive(true);

            field.onSelect.Invoke(""); // typing in the field
            rig.Action("ContextMenuKey").Press(); rig.Step(2);
            Assert.False(canvas.gameObject.activeSelf);
            // The key is released before deselecting, so the next press is a fresh press and not a
            // held key.
            rig.Action("ContextMenuKey").Release(); rig.Step(2);

            field.onDeselect.Invoke("");
            rig.Action("ContextMenuKey").Press(); rig.Step(2);
            Assert.True(canvas.gameObject.activeSelf);
        }
    }
}
