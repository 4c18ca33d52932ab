using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using IxsaRa.ViewingSetupModule;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using UnityEngine.UI;
using UnityEngine.XR.Hands;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The headset menus on the local user's viewing setup in the hall (head, hand and controller stand-in devices set by the test).</summary>
    [Collection("Engine")]
    public class HmdMenuTests
    {
        /// <summary>
        /// Vectors count as equal within 1 mm.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, expected + " != " + actual);

        /// <summary>
        /// The expected menu spot is 1.2 m ahead along the camera's yaw only, ignoring pitch. For
        /// yaw 90 it is 1.2 m along +x from the camera.
        /// </summary>
        static Vector3 AheadOf(GameObject camera) => camera.transform.position + Quaternion.Euler(0, camera.transform.eulerAngles.y, 0) * new Vector3(0, 0, 1.2f);

        [Fact]
        public void MenuIsPlacedAheadOfTheHeadOnceTrackedAndAgainOnButtonThree()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            InputActionMap hmd = ApplicationManager.instance.ixsaraIA.FindActionMap("HMD"); // the headset's bindings
            InputAction button3 = hmd.FindAction("ControllerRightButton3"), head = hmd.FindAction("HeadTrackingState");
            GameObject camera = ViewingSetupManager.instance.GetViewingSetup().GetCameraGO(0);
            // The 20 degree pitch lets the test check that the menu ignores it.
            camera.transform.rotation = Quaternion.Euler(20, 90, 0);
            var menu = new GameObject("SceneSelectionMenu").AddComponent<MenuPlacementHMD>();
            host.Until(() => false, 10);
            // Until the head reports tracking, the menu stays at the origin and the on-demand info
            // display lists the placement hint.
            Assert.Equal(Vector3.zero, menu.transform.position); // no head tracking yet
            Assert.Contains("Press B or Y to place menu in front of camera", InfoDisplayManager.instance.onDemandInfoDisplay.Entries);

            // A HeadTrackingState value of 1 reports the head as tracked, which triggers the first
            // placement.
            head.SetValue(1);
            host.Until(() => false, 8);
            Near(AheadOf(camera), menu.transform.position);
            // The menu faces along the camera's yaw of 90 degrees with the pitch removed.
            Assert.Equal(90f, menu.transform.eulerAngles.y, 2);
            Assert.Equal(0f, menu.transform.eulerAngles.x, 2); // upright

            camera.transform.rotation = Quaternion.Euler(0, 180, 0);
            host.Until(() => false, 3);
            Assert.NotEqual(AheadOf(camera), menu.transform.position); // placed once only
            // Button three places the menu again, now 1.2 m along the new yaw of 180, which is -z.
            button3.Press();
            host.Until(() => false, 2);
            Near(AheadOf(camera), menu.transform.position);
        }

        [Fact]
        public void WatchMenuFollowsTheTrackedHandAndTheTaskMenuOpensAtTheController()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            ViewingSetup setup = UserManager.instance.GetLocalUser().GetViewingSetup();
            // The tests switch the hand's tracking through these events, and the watch buttons
            // show or hide with it.
            var hand = setup.gameObject.AddComponent<XRHandTrackingEvents>();
            GameObject controller = new GameObject("Controller0");
            controller.transform.position = new Vector3(0, 1, 0);
            controller.transform.rotation = Quaternion.Euler(0, 90, 0);
            controller.Child("Adapter").AddComponent<IxsaRa.InputSystem.InputAdapterBaseClass>();
            setup.AddController(controller);
            // The watch follow object at (0.3, 1.2, 0.2) plus the positionOffset (0, 0.05, 0) puts
            // the hand menu at (0.3, 1.25, 0.2).
            new GameObject("WatchFollowObject").transform.position = new Vector3(0.3f, 1.2f, 0.2f);

            GameObject taskMenu = SceneFields.InactiveRoot("TaskMenu");
            taskMenu.transform.position = new Vector3(0, 0, 5);
            // A far position and tiny scale make it visible when closing restores them.
            taskMenu.transform.localScale = Vector3.one * 0.001f;
            taskMenu.Child("Panel").AddComponent<MenuOriantation>();
            GameObject handMenu = SceneFields.InactiveRoot("HandMenu");
            GameObject watchButtons = handMenu.Child("WatchButtons");
            watchButtons.SetActive(false);
            var handler = handMenu.AddComponent<MenuHandler>();
            handler.handMenuText = watchButtons.AddComponent<TextMeshProUGUI>();
            handler.menu = taskMenu.AddComponent<Canvas>();
            handler.closeButton = handMenu.Child("Close").AddComponent<Button>();
            handler.positionOffset = new Vector3(0, 0.05f, 0);
            handMenu.SetActive(true);
            host.Until(() => false, 2);
            Assert.False(watchButtons.activeSelf);

            hand.SetTracked(true);
            host.Until(() => false, 2);
            Assert.True(watchButtons.activeSelf);
            Assert.Equal("Open Menu", handler.handMenuText.text);
            Near(new Vector3(0.3f, 1.25f, 0.2f), handMenu.transform.position); // on the watch

            handler.OpenTaskMenu(controller, true);
            Assert.True(taskMenu.activeSelf);
            // The controller at (0, 1, 0) faces yaw 90, so the menu opens 0.5 m along +x at (0.5,
            // 1, 0).
            Near(new Vector3(0.5f, 1, 0), taskMenu.transform.position);
            handler.closeButton.onClick.Invoke();
            // Closing returns the task menu to its earlier position and scale.
            Near(new Vector3(0, 0, 5), taskMenu.transform.position);
            Assert.Equal(Vector3.one * 0.001f, taskMenu.transform.localScale);

            hand.SetTracked(false);
            host.Until(() => false, 2);
            Assert.False(watchButtons.activeSelf);
        }

        [Fact]
        public void TrackingHelperReportsEachChangeOfTheChosenHandsTracking()
        {
            // This test drives the player directly rather than through AppStartHost, so it resets
            // the player at both ends to keep its state from leaking.
            UnityEngine.StandIn.Player.Reset();
            GameObject hands = SceneFields.InactiveRoot("Hands");
            var visualizer = hands.AddComponent<UnityEngine.XR.Hands.Samples.VisualizerSample.HandVisualizer>();
            // A fresh subsystem whose per-hand isTracked flags the test sets by hand.
            visualizer.m_Subsystem = new UnityEngine.XR.Hands.XRHandSubsystem();
            // With isLeft set, the helper watches only the left hand.
            var helper = hands.AddComponent<XRTrackingHelper>().With("handVisualizer", visualizer).With("isLeft", true);
            var reports = new System.Collections.Generic.List<bool>();
            helper.isTracking.AddListener(reports.Add);
            hands.SetActive(true);
            UnityEngine.StandIn.Player.Step(0.02f);
            // A change on the right hand must not produce a report.
            visualizer.m_Subsystem.rightHand.isTracked = true; // the other hand
            UnityEngine.StandIn.Player.Step(0.02f);
            visualizer.m_Subsystem.leftHand.isTracked = true;
            UnityEngine.StandIn.Player.Step(0.02f);
            // A second step with no change adds no report.
            UnityEngine.StandIn.Player.Step(0.02f);
            visualizer.m_Subsystem.leftHand.isTracked = false;
            UnityEngine.StandIn.Player.Step(0.02f);
            // Exactly one report per change: true when the left hand gains tracking and false when
            // it loses it.
            Assert.Equal(new[] { true, false }, reports);
            UnityEngine.StandIn.Player.Reset();
        }
    }
}
