/*
 * Tests tracker room registration in the hall through one ordered scenario. It stores two slot
 * anchors in the hall scene's things and places two trackers under a tracking space offset, each
 * fed a tracking state from its own InputAction. It then adds TrackersSpaceRegisteration and a
 * TrackerSettings panel. The trackers activate only after the local scene load event, the main
 * tracker pose exists only once tracker 0 is tracked, and calibration stores an offset only when
 * both trackers are tracked. Resetting moves the space after a countdown so that the chosen
 * tracker meets the room anchor.
 */
using IxsaRa.Core;
using IxsaRa.Database;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Tracker room registration on the local user's viewing setup in the hall, its offsets in the backend's scene things.</summary>
    [Collection("Engine")]
    public class TrackerRegistrationTests
    {
        /// <summary>
        /// Rounds to millimetres so that exact Vector3 comparisons tolerate float error, for
        /// example 1.99996 becomes 2.
        /// </summary>
        static Vector3 Round(Vector3 v) => new Vector3(Mathf.Round(v.x * 1000) / 1000, Mathf.Round(v.y * 1000) / 1000, Mathf.Round(v.z * 1000) / 1000);

        [Fact]
        public void SlotOffsetsLoadFromTheSceneTheCalibrationSavesTrackerToTrackerOffsetAndResetMovesTheSpaceToTheAnchor()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var things = new ThingDatabase<BELTARIARemoteControlTrackerAnchor>(ApplicationManager.instance.database,
                "/scenes/" + AppStartHost.HallId + "/things/BELTARIARemoteControlTrackerAnchor/");
            BELTARIARemoteControlTrackerAnchor slot1 = null;
            // Slot 0 has no offset and slot 1 is raised 0.5. Only slot 1's callback is awaited.
            things.Add(new BELTARIARemoteControlTrackerAnchor { name = "Chest", slotID = 0 }, (t, e) => { });
            things.Add(new BELTARIARemoteControlTrackerAnchor { name = "Tool", slotID = 1, offsetPos = new Vector3(0, 0.5f, 0) }, (t, e) => slot1 = t);
            Assert.True(host.Until(() => slot1 != null, 300));

            var space = new GameObject("TrackingSpaceOffset");
            (GameObject go, InputAction state) Tracker(string name, Vector3 at)
            {
                var go = new GameObject(name);
                go.transform.SetParent(space.transform);
                go.transform.position = at;
                var state = new InputAction(name + "/trackingState");
                // Each tracker reads its tracking state from its own action, so state.SetValue(1)
                // later marks it as tracked.
                go.AddComponent<TrackedPoseDriver>().trackingStateInput = new InputActionProperty(InputActionReference.Create(state));
                return (go, state);
            }
            var (tracker0, state0) = Tracker("ViveTracker0", new Vector3(1, 0, 0));
            var (tracker1, state1) = Tracker("ViveTracker1", new Vector3(1, 2, 0));
            var registration = UserManager.instance.GetLocalUser().GetViewingSetup().gameObject.AddComponent<TrackersSpaceRegisteration>();
            registration.viveTracker0 = tracker0;
            registration.viveTracker1 = tracker1;
            registration.trackingSpaceOffsetGO = space;
            var anchor = new GameObject("RoomAdjustment").AddComponent<TrackingSpaceRegistrationByTrackerAnchor>().transform;
            anchor.SetPositionAndRotation(new Vector3(3, 0, 4), Quaternion.Euler(0, 90, 0));

            GameObject panel = SceneFields.InactiveRoot("TrackerSettings");
            Button Btn(GameObject parent, string n) => parent.Child(n).AddComponent<Button>();
            var reset = Btn(panel, "Button_ResetTrackingSpace");
            panel.Child("Toggle_TrackerSlot0").AddComponent<Toggle>();
            var slotTool = panel.Child("Toggle_TrackerSlot1").AddComponent<Toggle>();
            var calibration = Btn(panel, "Button_TrackerToTrackerCalibration");
            GameObject dialog = panel.Child("Panel_CalibrationDialog");
            var calibrate = Btn(dialog, "Button_Calibrate");
            Btn(dialog, "Button_Cancel");
            // TrackerSettings is added after all of its children exist, while the panel is still
            // inactive.
            panel.AddComponent<TrackerSettings>();
            panel.SetActive(true);
            // The condition is always false, so this only runs two iterations and its result is
            // ignored.
            host.Until(() => false, 2);
            Assert.False(tracker0.activeSelf);

            // The hall's local scene holds the RoomAdjustment; here no scene file is built in, so the event its load raises is sent.
            SceneManager.instance.localSceneLoadedEvent.Invoke(UnityEngine.SceneManagement.SceneManager.GetActiveScene());
            Assert.True(tracker0.activeSelf && tracker1.activeSelf);
            slotTool.isOn = true; // the user wears slot 1
            // Choosing the slot stores it in PlayerPrefs under "SelectedTrackerSlot".
            Assert.Equal(1, PlayerPrefs.GetInt("SelectedTrackerSlot"));
            Assert.Null(registration.GetMainTrackerWorldTransform()); // tracker 0 not tracked yet
            state0.SetValue(1);
            // With slot 1 selected, the main pose is tracker 0 at (1, 0, 0) minus the slot's 0.5
            // offset, which gives (1, -0.5, 0).
            Assert.True(host.Until(() => registration.GetMainTrackerWorldTransform()?.GetPosition() == new Vector3(1, -0.5f, 0), 300));

            calibration.onClick.Invoke();
            calibrate.onClick.Invoke(); // tracker 1 is not tracked: nothing is stored, the trackers' states are shown
            Assert.Equal(new[] { "Tracker0: tracked", "Tracker1: untracked" }, InfoDisplayManager.instance.onDemandInfoDisplay.Entries);
            InfoDisplayManager.instance.onDemandInfoDisplay.ClearEntries();

            state1.SetValue(1);
            calibration.onClick.Invoke();
            // The calibration dialog opens, and its button stays disabled while the dialog is
            // open.
            Assert.True(dialog.activeSelf && !calibration.interactable);
            calibrate.onClick.Invoke();
            Assert.False(dialog.activeSelf);
            BELTARIARemoteControlTrackerAnchor saved = null;
            // Each poll issues a fresh Get and waits three iterations for the reply. The expected
            // offset is tracker 1 minus tracker 0: (1, 2, 0) - (1, 0, 0) = (0, 2, 0).
            Assert.True(host.Until(() =>
            {
                things.Get(slot1.id, (t, e) => saved = t);
                host.Until(() => false, 3);
                return saved != null && Round(saved.offsetPos) == new Vector3(0, 2, 0);
            }, 100));
            // Calibration rewrites only the offset; the slot keeps its name.
            Assert.Equal("Tool", saved.name);

            float clicked = Time.time;
            reset.onClick.Invoke(); // slot 1 (tool) chosen: after the countdown the space moves so the tool meets the room's anchor
            // After the reset, the main tracker's rounded position equals the anchor's (3, 0, 4),
            // and its rotation matches within 0.1 degrees.
            Assert.True(host.Until(() => Round(registration.GetMainTrackerWorldTransform().Value.GetPosition()) == anchor.position, 500));
            Assert.True(Quaternion.Angle(anchor.rotation, registration.GetMainTrackerWorldTransform().Value.rotation) < 0.1f);
            Assert.True(Time.time - clicked > 5.9f); // after the 6 s countdown
        }
    }
}
