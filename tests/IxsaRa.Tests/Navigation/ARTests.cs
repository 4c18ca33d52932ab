/*
 * Builds the mobile rig with TOUCH_AR navigation through NavRig and checks two behaviours. First,
 * turning the attitude sensor while one finger is held turns the platform by the same yaw. Second,
 * toggling AR support starts and stops the ARSession and the camera background, and leaving AR
 * keeps the tracked phone position on the ARNavigation object.
 */
using System;
using IxsaRa.Navigation;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.StandIn;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.Management;
using Xunit;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace IxsaRa.Tests.Navigation
{
    /// <summary>Touch+AR navigation (010): gyro look-around and the AR mode toggle on the mobile rig.</summary>
    [Collection("Engine")]
    public class ARTests : IDisposable
    {
        public ARTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        [Fact]
        public void HoldingOneFingerLooksAroundWithTheAttitudeSensor()
        {
            var gyro = UnityEngine.InputSystem.InputSystem.AddDevice<AttitudeSensor>();
            var rig = new NavRig().Init(ViewingSetup.DeviceType.MOBILE, NavigationSetupType.Type.TOUCH_AR);
            // Init enables the attitude sensor that was added before it.
            Assert.True(gyro.enabled);
            Touch.SetActiveTouches(new Touch { phase = TouchPhase.Began, screenPosition = new Vector2(500, 500), startTime = 1 });
            Player.Step(1f / 60f);
            // The finger starts and one frame runs; the finger then stays still while the sensor
            // turns by 30 degrees.
            Touch.SetActiveTouches(new Touch { phase = TouchPhase.Stationary, screenPosition = new Vector2(500, 500), startTime = 1 });
            gyro.attitude.value = Quaternion.Euler(0, 30, 0);
            NavRig.Frames(2);
            // DeltaAngle folds the 0 to 360 euler value, so a yaw of 330 also counts as 30.
            Assert.Equal(30f, Mathf.Abs(Mathf.DeltaAngle(0, rig.Platform.transform.eulerAngles.y)), 2);
        }

        [Fact]
        public void ArModeStartsTheLoaderAndSwitchesSessionAndCameraAndKeepsTheViewWhenLeft()
        {
            var rig = new NavRig().Init(ViewingSetup.DeviceType.MOBILE, NavigationSetupType.Type.TOUCH_AR);
            Assert.True(XRGeneralSettings.Instance.Manager.isInitializationComplete);
            var session = rig.ViewingSetup.GetComponentInChildren<ARSession>(true);
            var background = rig.ViewingSetup.GetComponentInChildren<ARCameraBackground>(true);
            Assert.False(session.enabled); // AR starts off

            var nav = rig.Platform.GetComponent<NavigationTouchAndAR>();
            ARSession.state = ARSessionState.Ready;
            nav.EnableARNavigationSupport(true);
            Assert.True(session.enabled);
            Assert.True(background.enabled);
            // Entering AR resets the session once.
            Assert.Equal(1, session.resetCount);

            var cam = rig.ViewingSetup.GetCameraGO(0);
            cam.transform.parent.localPosition = new Vector3(0, 1.6f, 0); // camera offset: eye height
            cam.transform.localPosition = new Vector3(2, 0, 3); // tracked phone pose
            nav.EnableARNavigationSupport(false);
            Assert.False(session.enabled);
            // Only the tracked pose (2, 0, 3) is kept; the 1.6 eye-height offset on the camera's
            // parent is not added.
            Assert.Equal(new Vector3(2, 0, 3), rig.Platform.GetComponent<ARNavigation>().transform.localPosition);
        }
    }
}
