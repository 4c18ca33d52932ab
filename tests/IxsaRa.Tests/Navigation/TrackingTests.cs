/*
 * Tests the head and controller tracking helpers, both on hand-built hierarchies and on the QUEST
 * and MOBILE rigs. A slot monitor classifies a controller as active, static or untracked from its
 * pose history and connection, and a pose manipulator parks an idle controller relative to the
 * head. The base manipulator follows the head's yaw, and mobile registration aligns the tracking
 * space to a tracked image. HMD registration follows the world-lock reference and saves a new
 * anchor after a countdown. The play-area anchor is kept with a checksum in PlayerPrefs.
 */
using System;
using System.IO;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using WorldLock;
using Xunit;

namespace IxsaRa.Tests.Navigation
{
    /// <summary>Tracking slots, idle poses, tracking-space registration and the play-area anchor (010) on the stand-in devices.</summary>
    [Collection("Engine")]
    public class TrackingTests : IDisposable
    {
        public TrackingTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        /// <summary>
        /// Wraps a new, unbound action in a reference, and the tests set its value directly where
        /// needed.
        /// </summary>
        static InputActionReference Reference(string name) => InputActionReference.Create(new InputAction(name));

        [Fact]
        public void MovingControllerIsActiveAndAnIdleOneIsParkedInFrontOfTheHeadWithItsChildrenHidden()
        {
            var space = new GameObject("TrackingSpaceOffset");
            var head = new GameObject("Head"); head.transform.SetParent(space.transform);
            head.transform.localPosition = new Vector3(0, 1.6f, 0);
            // One pair of actions feeds both pose drivers, so the slot and the visible controller
            // get the same pose.
            var position = new InputAction("devicePosition");
            var rotation = new InputAction("deviceRotation");
            position.SetValue(new Vector3(0.2f, -0.3f, 0.3f));
            rotation.SetValue(Quaternion.identity);
            UnityEngine.InputSystem.XR.TrackedPoseDriver Driver(GameObject go)
            {
                var d = go.AddComponent<UnityEngine.InputSystem.XR.TrackedPoseDriver>();
                d.positionInput = new InputActionProperty(position);
                d.rotationInput = new InputActionProperty(rotation);
                return d;
            }
            // The slot (raw device pose) is watched; the visible controller is the one parked when idle.
            var slot = new GameObject("RightSlot"); slot.transform.SetParent(space.transform);
            Driver(slot);
            var monitor = slot.AddComponent<HMDTrackingSlotMonitor>();
            monitor.isTrackedIAR = Reference("isTracked");
            // Movement is judged over the last 0.3 s of pose history.
            monitor.movementHistoryTimerange = 0.3f;
            var controller = new GameObject("ControllerRight"); controller.transform.SetParent(space.transform);
            controller.transform.localPosition = new Vector3(0.2f, -0.3f, 0.3f);
            var model = new GameObject("Model"); model.transform.SetParent(controller.transform);
            var manipulator = controller.AddComponent<HMDControllerPoseManipulator>();
            manipulator.trackingSlotMonitor = monitor;
            manipulator.trackedPoseDriver = Driver(controller);
            manipulator.cameraGO = head;

            // The right controller is reported as connected while the motion is checked.
            OVRInput.SetConnectedControllers(OVRInput.Controller.RTouch);
            for (int i = 0; i < 10; i++) // the controller is waved
            {
                // Each frame moves the controller 1 cm along x and turns it 2 degrees, over 10
                // frames of 1/30 s.
                position.SetValue(new Vector3(0.2f + 0.01f * i, -0.3f, 0.3f));
                rotation.SetValue(Quaternion.Euler(0, 2 * i, 0));
                Player.Step(1f / 30f);
            }
            Assert.Equal(HMDTrackingSlotMonitor.ActivityType.ACTIVE, monitor.activityType);
            Assert.True(model.activeSelf);

            NavRig.Frames(20, 1f / 30f); // held still: static, parked at the initial offset from the head
            Assert.Equal(HMDTrackingSlotMonitor.ActivityType.STATIC, monitor.activityType);
            Assert.False(model.activeSelf);
            // The parked pose is the head's (0, 1.6, 0) plus the initial offset (0.2, -0.3, 0.3).
            Assert.Equal(new Vector3(0.2f, 1.3f, 0.3f), controller.transform.localPosition);

            OVRInput.SetConnectedControllers(OVRInput.Controller.None);
            // One frame after no controller is connected, the slot reads as untracked.
            Player.Step(1f / 30f);
            Assert.Equal(HMDTrackingSlotMonitor.ActivityType.UNTRACKED, monitor.activityType);
        }

        [Fact]
        public void BaseFollowsTheHeadYawBelowTheHead()
        {
            var space = new GameObject("TrackingSpaceOffset");
            var head = new GameObject("Head"); head.transform.SetParent(space.transform);
            head.transform.localPosition = new Vector3(1, 1.7f, 2);
            head.transform.localRotation = Quaternion.Euler(20, 90, 0);
            var b = new GameObject("Base").AddComponent<HMDBasePoseManipulator>();
            b.transform.SetParent(space.transform);
            b.cameraGO = head;
            b.trackingSpaceOffsetGO = space;
            Player.Step(1f / 60f);
            // The base takes the head's x and z, 1 and 2, and sits at y -0.2, which is 1.9 below
            // the head's 1.7.
            Assert.Equal(new Vector3(1, -0.2f, 2), b.transform.localPosition);
            Assert.Equal(90f, b.transform.localEulerAngles.y, 2);
            // Only the yaw of 90 carries over; the 20 degree pitch is dropped.
            Assert.Equal(0f, b.transform.localEulerAngles.x, 2);
        }

        [Fact]
        public void MobileRegistersToTheTrackedImage()
        {
            var rig = new NavRig().Init(ViewingSetup.DeviceType.MOBILE, NavigationSetupType.Type.TOUCH);
            // On MOBILE the tracking-space offset object is XR Origin.
            var offset = rig.ViewingSetup.transform.Find("XR Origin").gameObject;
            var reg = rig.ViewingSetup.gameObject.AddComponent<TrackingSpaceRegistrationMobile>();
            reg.viewingSetup = rig.ViewingSetup;
            reg.trackingSpaceOffsetGO = offset;
            reg.arTrackedImageManager = new GameObject("AR").AddComponent<ARTrackedImageManager>();
            // Without a tracked image the reset leaves the setup unregistered.
            reg.TryResetARTrackingSpace();
            Assert.False(rig.ViewingSetup.GetRegisteredInTrackingSpaceFlag()); // no image seen yet

            var image = reg.arTrackedImageManager.AddTrackedImage("unitylogowhiteonblack", new Vector3(0, 0, 2), Quaternion.identity);
            reg.TryResetARTrackingSpace();
            Assert.True(rig.ViewingSetup.GetRegisteredInTrackingSpaceFlag());
            // The image seen 2 units ahead moves the offset 2 units back, the inverse of the image
            // pose.
            Assert.Equal(new Vector3(0, 0, -2), offset.transform.localPosition);
            // Registration also places an anchor visual under the platform.
            Assert.NotNull(rig.Platform.transform.Find("NetworkGeometryPrefab(Clone)_PlatformAnchorVis"));

            image.trackingState = TrackingState.Limited;
            Player.Step(1f / 60f);
            // Limited tracking hides the image's object within one frame.
            Assert.False(image.gameObject.activeSelf);
        }

        [Fact]
        public void HmdRecentersOnTheWorldLockReferenceAndTheFlipCountdownSetsANewAnchor()
        {
            // Starts without an anchors file left over from an earlier run.
            if (File.Exists(AnchorJsonStore.FilePath)) File.Delete(AnchorJsonStore.FilePath);
            var rig = new NavRig().Init(ViewingSetup.DeviceType.QUEST, NavigationSetupType.Type.HMD_CONTROLLERS);
            var head = rig.ViewingSetup.GetCameraGO(0);
            head.transform.localPosition = new Vector3(0, 1.6f, 0);
            // The AR session's subsystem reports Tracking.
            new GameObject("AR Session").AddComponent<ARSession>().subsystem.trackingState = TrackingState.Tracking;
            var wl = new GameObject("WorldLock");
            // Kept inactive while the private anchorManager is filled in, so the coordinator wakes
            // with it already set.
            wl.SetActive(false);
            var coordinator = wl.AddComponent<WorldLockCoordinator>();
            NavRig.Set(coordinator, "anchorManager", wl.AddComponent<ARAnchorManager>());
            wl.SetActive(true);

            var vs = rig.ViewingSetup.gameObject;
            // The viewing setup stays inactive while the monitor and registration are configured,
            // so both start with their fields set.
            vs.SetActive(false);
            var monitor = head.AddComponent<HMDTrackingSlotMonitor>();
            monitor.controllerType = HMDTrackingSlotMonitor.ControllerType.HMDHEAD;
            monitor.isTrackedIAR = Reference("isTracked");
            monitor.trackingStateIAR = Reference("trackingState");
            monitor.trackingStateIAR.action.SetValue(3);
            var reg = vs.AddComponent<TrackingSpaceRegistrationHMD>();
            reg.viewingSetup = rig.ViewingSetup;
            reg.trackingSpaceOffsetGO = vs.transform.Find("TrackingSpaceOffset").gameObject;
            reg.hmdTrackingSlotMonitorHead = monitor;
            reg.audioSource = vs.AddComponent<AudioSource>();
            vs.SetActive(true);
            bool? registered = null;
            rig.ViewingSetup.registeredInTrackingSpaceFlagChangedEvent.AddListener(f => registered = f);
            // Waits until the coordinator is initialised, then runs two more frames.
            Assert.True(Player.StepUntil(() => coordinator.IsInitialized));
            NavRig.Frames(2);

            coordinator.SetWorldReference(new Vector3(2, 0, 0), Quaternion.identity);
            Assert.True(registered);
            // A world reference at (2, 0, 0) with no rotation moves the offset to (-2, 0, 0), and
            // the flag-changed event fires with true.
            Assert.Equal(new Vector3(-2, 0, 0), reg.trackingSpaceOffsetGO.transform.localPosition);

            int sounds = AudioOutput.Played.Count;
            reg.StartCreateAnchorAndWorldReferenceProcedure();
            // 70 frames of 0.1 s give the countdown 7 s to finish.
            NavRig.Frames(70, 0.1f);
            Assert.Equal(5, AudioOutput.Played.Count - sounds - 1); // 4 countdown beeps after the first, then success
            // The new anchor is recorded with the label cam.
            Assert.Contains(coordinator.Records, r => r.userLabel == "cam");
        }

        [Fact]
        public void PlayAreaAnchorIsSavedWithChecksumAndDroppedWhenTheBoundaryChanges()
        {
            var rig = new NavRig().Init(ViewingSetup.DeviceType.QUEST, NavigationSetupType.Type.HMD_CONTROLLERS);
            var anchor = rig.ViewingSetup.gameObject.AddComponent<PersistentSpatialAnchor>();
            // A 2 by 2 square play area centred on the origin.
            var corners = new[] { new Vector3(-1, 0, 1), new Vector3(1, 0, 1), new Vector3(1, 0, -1), new Vector3(-1, 0, -1) };
            OVRManager.boundary.SetPlayArea(corners);
            bool available = false;
            anchor.playareaInfoAvailableEvent.AddListener(() => available = true);
            NavRig.Frames(2);
            Assert.True(available);
            // The Playarea object gets as many children as there are corners, four here.
            Assert.Equal(4, rig.ViewingSetup.transform.Find("TrackingSpaceOffset/Playarea").childCount);

            anchor.SaveSpatialAnchorMatrix(Matrix4x4.Translate(new Vector3(0.5f, 0, 0)));
            Assert.True(anchor.IsSpatialAnchorAvailable());
            // The checksum is stored as the string form of 4 + 2·√8, about 9.657, written with the
            // invariant culture.
            Assert.Equal((4f + 2f * Mathf.Sqrt(8f)).ToString(System.Globalization.CultureInfo.InvariantCulture), PlayerPrefs.GetString("SpatialAnchorChecksum"));
            Assert.NotNull(anchor.GetSpatialAnchorMatrix());

            // A checksum that no longer matches makes the stored matrix unavailable.
            PlayerPrefs.SetString("SpatialAnchorChecksum", "1");
            Assert.Null(anchor.GetSpatialAnchorMatrix());
        }
    }
}
