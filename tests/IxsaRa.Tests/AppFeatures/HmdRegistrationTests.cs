/*
 * Starts the app as a headset session and builds the hall's high-precision registration panel by
 * hand. It then adds an AR session and a WorldLock coordinator so the headset rig's tracking space
 * can register against a world anchor. The test drags the position marker and checks that the line
 * stays centred between the two markers. Pressing the button must then yield a world anchor
 * labelled "cam" at the origin facing forward, with the rig's tracking-space offset moved back by
 * the marked spot. The anchor file is deleted first so a record from an earlier run cannot satisfy
 * the wait.
 */
using System.IO;
using System.Linq;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using WorldLock;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    [Collection("Engine")]
    public class HmdRegistrationTests : UiScene
    {
        /// <summary>
        /// Returns an empty named object at a world position with a sphere child kept at local zero
        /// (worldPositionStays is false), so the marker's own transform carries the position.
        /// </summary>
        static GameObject Marker(string name, Vector3 position)
        {
            var marker = new GameObject(name);
            marker.transform.position = position;
            GameObject.CreatePrimitive(PrimitiveType.Sphere).transform.SetParent(marker.transform, false);
            return marker;
        }

        [Fact]
        public void TwoMarkersSetTheHeadsetsWorldAnchorAndTheLineBetweenFollowsTheDrag()
        {
            if (File.Exists(AnchorJsonStore.FilePath)) File.Delete(AnchorJsonStore.FilePath);
            using var host = new AppStartHost();
            host.Build(device: ViewingSetup.DeviceType.QUEST, navigation: NavigationSetupType.Type.HMD_CONTROLLERS); // a headset start
            Assert.True(host.Until(host.InLobby));
            // the hall's registration panel: position and direction markers, the line between them, the button
            var panel = new GameObject("HighPrecisionRegistration");
            // The panel stays inactive until all four references are set, so the registration
            // component's start-up runs only once the markers, the line and the button are
            // assigned.
            panel.SetActive(false);
            var registration = panel.AddComponent<HMDHighPrecisionRegistration>();
            registration.positionMarker = Marker("PositionMarker", new Vector3(0, 0, 2));
            registration.directionMarker = Marker("DirectionMarker", new Vector3(0, 0, 4));
            registration.directionLine = Marker("DirectionLine", Vector3.zero);
            Offline(registration.directionLine.AddComponent<global::TelneMex.NetworkScenegraphObject>());
            registration.createAnchorButton = new GameObject("CreateAnchor").AddComponent<Button>();
            panel.SetActive(true);
            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));
            // The registration adding a DragHandle to the position marker shows that its scene
            // start-up has run; the wait is limited to 100.
            Assert.True(host.Until(() => registration.positionMarker.GetComponent<DragHandle>() != null, 100));

            // the user wears a headset: its rig registers through WorldLock
            ViewingSetup vs = ViewingSetupManager.instance.GetViewingSetup();
            new GameObject("AR Session").AddComponent<ARSession>().subsystem.trackingState = TrackingState.Tracking;
            var wl = new GameObject("WorldLock");
            // The object stays inactive while the private anchorManager field is set by
            // reflection, so the coordinator starts with its anchor manager already in place.
            wl.SetActive(false);
            var coordinator = wl.AddComponent<WorldLockCoordinator>();
            Set(coordinator, "anchorManager", wl.AddComponent<ARAnchorManager>());
            wl.SetActive(true);
            var tracking = vs.gameObject.AddComponent<TrackingSpaceRegistrationHMD>();
            tracking.viewingSetup = vs;
            // The tracking-space offset is the parent of camera 0; it is the object registration
            // moves and the one the last assertion reads.
            tracking.trackingSpaceOffsetGO = vs.GetCameraGO(0).transform.parent.gameObject;
            Assert.True(host.Until(() => coordinator.IsInitialized, 200));

            // dragging a marker keeps the line between both markers
            var drag = registration.positionMarker.GetComponent<IxsaRaRayInteractable>();
            // Drag start and stop are raised through the interactable's own event around the move,
            // with two frames between so the line can follow while dragging.
            drag.draggingStartStopEvent.Invoke(true);
            registration.positionMarker.transform.position = new Vector3(2, 0, 4);
            registration.directionMarker.transform.position = new Vector3(2, 0, 8);
            Frames(2);
            drag.draggingStartStopEvent.Invoke(false);
            // The midpoint of (2,0,4) and (2,0,8) is (2,0,6); the expected y scale 2 is half the
            // markers' distance of 4.
            Assert.Equal(new Vector3(2, 0, 6), registration.directionLine.transform.position);
            Assert.Equal(2f, registration.directionLine.transform.localScale.y, 4);

            registration.createAnchorButton.onClick.Invoke();
            Assert.True(host.Until(() => coordinator.Records.Any(r => r.userLabel == "cam"), 200));
            var anchor = coordinator.Records.Single(r => r.userLabel == "cam").lastKnownWorldPose;
            // the marked spot becomes the world origin, facing the direction marker: the tracking space moves back by it
            Assert.True(anchor.position.magnitude < 1e-3f && Vector3.Angle(Vector3.forward, anchor.rotation * Vector3.forward) < 0.1f, anchor.position + " " + anchor.rotation.eulerAngles);
            // The marked spot (2,0,4) becomes the origin, so the offset object ends at its
            // negation (-2,0,-4); the direction from (2,0,4) to (2,0,8) is +z, which adds no
            // rotation.
            Assert.True(Vector3.Distance(new Vector3(-2, 0, -4), tracking.trackingSpaceOffsetGO.transform.position) < 1e-3f, tracking.trackingSpaceOffsetGO.transform.position.ToString());
        }
    }
}
