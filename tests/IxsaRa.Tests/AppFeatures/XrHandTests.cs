/*
 * Tests of hand and mouse interaction, built on UiScene, whose Frames and Set helpers advance
 * frames and fill named fields. The first test drags a plain Interactable with the legacy mouse.
 * The second lets the hall settings turn a loaded object into an XR grab interactable, grabs it by
 * invoking the grab gesture with the hand inside it, and checks that the settings gesture fires
 * only after the release. The third switches an event system to remote input and checks that a
 * pinch presses the hand's far pointer, and that a fingertip touch on a panel hides it until the
 * touch ends. The last checks that a recursive Grabbable gives its children their own pickable
 * Grabbable.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using UnityEngine;
using UnityEngine.XR.Hands.Samples.GestureSample;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using Futurus.RemoteInput;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.XR.Hands;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Hand grabbing and hand gestures on the XR Interaction stand-in, the host acting as the tracked hand.</summary>
    [Collection("Engine")]
    public class XrHandTests : UiScene
    {
        [Fact]
        public void AnInteractableFollowsTheMouseWhileTheButtonIsHeld()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            Transform cam = Camera.main.transform;
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube); // a scene's old mouse-drag object
            box.AddComponent<Rigidbody>();
            box.AddComponent<Interactable>();
            // The depth of 5 is the same one the expected drag point is computed with below, so
            // the box stays on that depth plane while dragged.
            box.transform.position = cam.position + new Vector3(0, 0, 5);
            var centre = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
            UnityEngine.Input.mousePosition = centre;
            host.Until(() => false, 2);

            UnityEngine.StandIn.LegacyInput.SetMouseButton(true); // pressed on the box
            host.Until(() => false, 1);
            // A move of a quarter of the screen width and an eighth of its height while the button
            // stays held.
            UnityEngine.Input.mousePosition = centre + new Vector3(Screen.width / 4f, Screen.height / 8f, 0);
            host.Until(() => false, 1);
            Vector3 dragged = Camera.main.ScreenToWorldPoint(UnityEngine.Input.mousePosition + new Vector3(0, 0, 5)); // under the mouse, at its depth
            // The tolerance is 1e-3; the message prints both positions when it fails.
            Assert.True(Vector3.Distance(dragged, box.transform.position) < 1e-3f, box.transform.position + " vs " + dragged);

            UnityEngine.StandIn.LegacyInput.SetMouseButton(false); // released: the box stays
            host.Until(() => false, 1);
            // Moving the mouse back after the release must leave the box where it was dropped.
            UnityEngine.Input.mousePosition = centre;
            host.Until(() => false, 2);
            Assert.True(Vector3.Distance(dragged, box.transform.position) < 1e-3f);
        }

        [Fact]
        public void TheHandGrabsTheTouchedDraggableAndTheSettingsGestureWaitsUntilItIsReleased()
        {
            // The hall's dragging settings name Box1 and choose the XR interactable over the other
            // kind, which is what makes the grab interactable appear below.
            using var host = new AppStartHost(editHall: hall => hall["draggingSettings"] = JsonNode.Parse(
                "{\"draggableObjects\":[{\"objectId\":\"Box1\",\"useRalbeTorInteractable\":false,\"useXRITInteractable\":true}]}"));
            host.EnterHall();
            var box = new GameObject("Box1");
            box.transform.position = new Vector3(-1, 1.6f, 5);
            box.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            // The Fixture component is added before the load event, which is what lets the object
            // be found by its name of Box1.
            box.AddComponent<global::TelneMex.Fixture>();
            // Reporting the box as loaded applies the dragging settings; the grab interactable is
            // then awaited for up to 200 frames.
            NexusLoaderManager.instance.loader.onAllLoaded.Invoke(new List<GameObject> { box });
            Assert.True(host.Until(() => box.GetComponent<XRGrabInteractable>() != null, 200));

            // the right hand as the hand setup builds it: direct interactor, grab and release gestures, settings gesture
            new GameObject("XRInteractionManager").AddComponent<XRInteractionManager>();
            var head = new GameObject("Head");
            head.transform.position = new Vector3(0, 1.7f, 0);
            var hand = new GameObject("Hand");
            var interactor = new GameObject("DirectInteractor").AddComponent<XRDirectInteractor>();
            var grabGesture = new GameObject("GrabGesture");
            grabGesture.transform.SetParent(hand.transform, false);
            grabGesture.AddComponent<SphereCollider>().radius = 0.05f;
            grabGesture.GetComponent<SphereCollider>().isTrigger = true;
            var grab = grabGesture.AddComponent<GrabInteraction>();
            grab.directInteractor = interactor;
            // Each gesture's performed event is wired straight to the grab component: the grab
            // gesture starts manipulation, the release gesture stops it.
            grabGesture.AddComponent<StaticHandGesture>().gesturePerformed.AddListener(grab.StartManipulation);
            var release = new GameObject("ReleaseGesture").AddComponent<StaticHandGesture>();
            release.gesturePerformed.AddListener(grab.StopManipulation);
            var settings = new GameObject("SettingsGesture").AddComponent<GrabFromAboveHead>();
            settings.head = head;
            settings.hand = hand;
            // The settings gesture gets the same interactor, which lets it see whether that
            // interactor is holding something.
            settings.SetDirectInteractor(interactor);
            int settingsOpened = 0;
            // Each time the complex gesture fires, the counter goes up, so the test can tell
            // whether the settings menu would have opened.
            settings.complexGesturePerformed.AddListener(() => settingsOpened++);
            // Runs the whole gesture: the hand goes above the head (y 2 against the head's 1.7),
            // the gesture performs, then the hand comes down to the box and the gesture ends.
            void SettingsGesture() { hand.transform.position = new Vector3(0, 2, 0); settings.gesturePerformed.Invoke(); hand.transform.position = new Vector3(-1, 1.6f, 5); settings.gestureEnded.Invoke(); }
            Frames(2);

            // At y 1.65 the hand's 0.05 radius trigger lies inside the box, which spans 1.45 to
            // 1.75 around its centre of 1.6.
            hand.transform.position = new Vector3(-1, 1.65f, 5); // the hand touches the box
            Frames(2);
            grabGesture.GetComponent<StaticHandGesture>().gesturePerformed.Invoke();
            Frames(2);
            var handle = box.GetComponent<DragHandle>();
            // The selected list is converted to objects so Assert.Contains can look for the grab
            // interactable in it.
            Assert.Contains(box.GetComponent<XRGrabInteractable>(), interactor.interactablesSelected.ConvertAll(i => (object)i));
            Assert.True(handle.IsDragged());
            Assert.False(grabGesture.GetComponent<Collider>().enabled); // the held object's triggers leave the hand alone
            // While the box is held the settings gesture must not fire, so the count stays at 0.
            SettingsGesture();
            Assert.Equal(0, settingsOpened);

            // Releasing clears the selection, ends the drag and turns the hand's trigger back on.
            release.gesturePerformed.Invoke();
            Assert.Empty(interactor.interactablesSelected);
            Assert.False(handle.IsDragged());
            Assert.True(grabGesture.GetComponent<Collider>().enabled);
            SettingsGesture(); // from above the head down to the box
            // With nothing held the same gesture now fires once.
            Assert.Equal(1, settingsOpened);
        }

        [Fact]
        public void TheTrackedHandsPinchPressesItsRemotePointerWhichHidesWhileTheFingertipTouchesAPanel()
        {
            // the event system switched to remote input as the headset scene does
            var events = new GameObject("EventSystem").AddComponent<EventSystem>();
            // This test builds no app host, so the event system is created and made current by
            // hand.
            EventSystem.current = events;
            // This module is added first so the test can see that HMDActivateInputModule turns it
            // off when it switches to remote input.
            events.gameObject.AddComponent<TestInputModule>();
            new GameObject("HMDInput").AddComponent<HMDActivateInputModule>();
            var module = events.GetComponent<RemoteInputModule>();
            Assert.False(events.GetComponent<TestInputModule>().enabled);
            // The remote module is made current so its per-sender event data drives the hand.
            events.currentInputModule = module;

            var origin = new GameObject("RightHand").AddComponent<XRHandTrackingEvents>();
            var proxy = new GameObject("PointerProxyRight");
            // The proxy stays inactive while its fields are filled, so the hand component starts
            // with its actions and references already set.
            proxy.SetActive(false);
            proxy.AddComponent<LineRenderer>();
            var sender = proxy.AddComponent<ExampleRemoteInputSender>();
            var hand = proxy.AddComponent<HandInteraction>();
            // Each reference wraps a new unbound action, whose value and press state the test sets
            // directly.
            InputActionReference Action(string name) => InputActionReference.Create(new InputAction(name));
            InputActionReference pos = Action("handPos"), pinch = Action("pinch");
            Set(hand, "handPos", pos);
            Set(hand, "handRot", Action("handRot"));
            Set(hand, "pinchValue", pinch);
            var fingertip = new GameObject("IndexTip").AddComponent<TouchRemoteInputSender>();
            hand._touchSender = fingertip;
            hand.trackingHelper = origin;
            proxy.SetActive(true);
            pos.action.SetValue(new Vector3(0.2f, 1.2f, 0.3f));
            Frames(1);
            // The handPos value is applied to the proxy as its local position within one frame.
            Assert.Equal(new Vector3(0.2f, 1.2f, 0.3f), proxy.transform.localPosition);

            // Tracking found turns the far pointer and its line on.
            origin.trackingChanged.Invoke(true);
            Assert.True(sender.enabled && proxy.GetComponent<LineRenderer>().enabled);
            // A pinch press sets SelectDown on the sender and turns the line red; releasing clears
            // SelectDown.
            pinch.action.Press();
            Assert.True(sender.SelectDown);
            Assert.Equal(Color.red, proxy.GetComponent<LineRenderer>().material.color);
            pinch.action.Release();
            Assert.False(sender.SelectDown);

            // the fingertip comes within touch distance of a panel: it presses, and the far pointer hides
            var panel = new GameObject("Panel");
            // A hit 0.03 away counts as a fingertip touch: the fingertip presses and the far
            // pointer and line are turned off.
            module.GetRemoteInputEventData(fingertip).LastRaycastResult = new RaycastResult { gameObject = panel, distance = 0.03f };
            Frames(1);
            Assert.True(module.GetRemoteInputEventData(fingertip).SelectDown);
            Assert.False(sender.enabled || proxy.GetComponent<LineRenderer>().enabled);
            // At 0.1 the panel is still hit but too far away for a touch, so nothing is pressed.
            module.GetRemoteInputEventData(fingertip).LastRaycastResult = new RaycastResult { gameObject = panel, distance = 0.1f };
            Frames(1);
            Assert.False(fingertip.SelectDown); // still in range, not touching
            // With no hit at all the far pointer comes back; losing tracking then turns it off
            // again.
            module.GetRemoteInputEventData(fingertip).LastRaycastResult = default;
            Frames(1);
            Assert.True(sender.enabled);
            origin.trackingChanged.Invoke(false);
            Assert.False(sender.enabled);
        }

        [Fact]
        public void AGrabbableMakesItsChildrenPickableOnItsBehalf()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var lever = new GameObject("Lever");
            // The lever is inactive while the child is added and recursive is set, so the
            // Grabbable starts with recursive already true.
            lever.SetActive(false);
            var knob = GameObject.CreatePrimitive(PrimitiveType.Cube);
            knob.transform.SetParent(lever.transform);
            lever.AddComponent<Grabbable>().recursive = true;
            lever.SetActive(true);
            Frames(1);

            // The child gets its own Grabbable, which points to the lever as the object to grab.
            var part = knob.GetComponent<Grabbable>();
            Assert.Same(lever, part.grabbedObject); // a ray hit on the knob grabs the lever
            // The child's copy is not recursive itself.
            Assert.False(part.recursive);
            // The lookup table holds a non-zero id for the knob.
            int id = global::IxsaRa.CameraRaycast.LookupTable.Instance.GetGameObjectID(knob);
            Assert.NotEqual(0, id);
            Assert.Equal(id, knob.GetComponent<MeshRenderer>().material.GetInt("objectId")); // the picking pass can name it
        }

        /// <summary>
        /// An empty input module whose only use is to be turned off by HMDActivateInputModule.
        /// </summary>
        class TestInputModule : BaseInputModule { }
    }
}
