/*
 * Drives QUEST controller navigation, two-hand world grab and two-finger touch rotation. The tests
 * set action values and active touches, then step frames. Quest builds the rig used by the
 * controller tests. The world-grab test uses a bare platform with WorldGrab and calls its update
 * directly with hand poses.
 */
using System;
using IxsaRa.InputSystem;
using IxsaRa.Navigation;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.StandIn;
using Xunit;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace IxsaRa.Tests.Navigation
{
    /// <summary>HMD controller, touch and world-grab navigation (010), driven through the stand-in actions and touches.</summary>
    [Collection("Engine")]
    public class DeviceNavigationTests : IDisposable
    {
        public DeviceNavigationTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        static NavRig Quest() => new NavRig().Init(ViewingSetup.DeviceType.QUEST, NavigationSetupType.Type.HMD_CONTROLLERS);

        [Fact]
        public void QuestBootstrapPutsControllerAdaptersOnThePointerProxiesAndAddsTheOvrSetup()
        {
            var rig = Quest();
            var nav = rig.Platform.GetComponent<NavigationTrackedControllerHMD>();
            Assert.Equal("PointerProxyRight", nav.rightInputAdapter.name);
            Assert.Equal("PointerProxyLeft", nav.leftInputAdapter.name);
            // The adapters reference the same action objects as the rig's asset.
            Assert.Same(rig.Action("ControllerRightButton4"), nav.rightInputAdapter.controllerButton4Action.action);
            Assert.NotNull(rig.ViewingSetup.GetComponentInChildren<OVRManager>());
            Assert.Equal(0.05f, nav.targetSelector.parabolaSamplingTimeStep);
        }

        [Fact]
        public void JoysticksSteerAlongTheRightControllerAndTurn()
        {
            var rig = Quest();
            rig.Value("ControllerRightValue3", 1f); // right stick forward
            NavRig.Frames(10);
            Assert.True(rig.Platform.transform.position.z > 0.1f);
            rig.Value("ControllerRightValue3", 0f);
            rig.Value("ControllerRightValue2", 1f); // right stick right: yaw
            NavRig.Frames(10);
            // eulerAngles.y lies between 0 and 360, so this range means a turn to the right of
            // less than half a turn; a left turn would read above 180.
            Assert.InRange(rig.Platform.transform.eulerAngles.y, 1f, 180f);
        }

        [Fact]
        public void MenuPressWithoutTeleportHistoryResetsAndALongPressResetsToo()
        {
            var rig = Quest();
            int resets = 0;
            rig.Platform.navigationResetEvent.AddListener(() => resets++);
            rig.Press("ControllerLeftButton4");
            NavRig.Frames(3);
            // The reset is counted once the short press has been released.
            rig.Release("ControllerLeftButton4");
            NavRig.Frames(2);
            Assert.Equal(1, resets);

            rig.Press("ControllerRightButton4");
            // Holding for 100 frames of 1/50 s, 2 s in all, counts as a long press and resets
            // while the button is still held; the release then adds no reset.
            NavRig.Frames(100, 1f / 50f);
            Assert.Equal(2, resets);
            rig.Release("ControllerRightButton4");
            NavRig.Frames(2);
            Assert.Equal(2, resets);
        }

        [Fact]
        public void TwoHandGrabPansYawsAndScalesWithinTheLimits()
        {
            var platform = new GameObject("NavigationPlatform");
            var grab = platform.AddComponent<WorldGrab>();
            grab.grabMode = WorldGrab.GrabMode.POINT;
            grab.minScale = 0.3f;
            bool? active = null;
            grab.activeEvent.AddListener(a => active = a);
            NavRig.Frames(40); // past the 1:1 scale pause at start
            // Each pair of arguments is one hand's current pose followed by its previous one, and
            // At places a pose at (x, 1, 0).
            Matrix4x4 At(float x) => Matrix4x4.Translate(new Vector3(x, 1, 0));

            grab.UpdateDualControllerWorldGrab(At(0.1f), At(0f), null, null); // one hand moves right: world follows, platform goes left
            Assert.Equal(-0.1f, platform.transform.position.x, 4);
            Assert.True(active);

            platform.transform.position = Vector3.zero;
            grab.UpdateDualControllerWorldGrab(At(0.4f), At(0.2f), At(-0.4f), At(-0.2f)); // hands apart: world grows
            // The hands go from 0.4 apart to 0.8 apart, twice as far, so the platform scale halves
            // from 1 to 0.5.
            Assert.Equal(0.5f, platform.transform.localScale.x, 4);
            // The spread now grows from 0.8 to 2, a factor of 2.5, and 0.5 / 2.5 = 0.2 lies below
            // minScale.
            grab.UpdateDualControllerWorldGrab(At(1f), At(0.4f), At(-1f), At(-0.4f));
            Assert.Equal(0.3f, platform.transform.localScale.x, 4); // clamped at minScale
            // The right hand goes from x 1 to z 1 and the left hand from x -1 to z -1, both around
            // the midpoint at the origin.
            grab.UpdateDualControllerWorldGrab(Matrix4x4.Translate(new Vector3(0, 1, 1)), At(1f), Matrix4x4.Translate(new Vector3(0, 1, -1)), At(-1f));
            Assert.Equal(90f, Mathf.Abs(Mathf.DeltaAngle(0f, platform.transform.eulerAngles.y)), 2); // quarter turn of the hands about their midpoint

            // Passing no poses ends the grab and raises activeEvent with false.
            grab.UpdateDualControllerWorldGrab(null, null, null, null);
            Assert.False(active);
        }

        [Fact]
        public void TwoFingersMovingTogetherRotateTheViewOnTouchScreens()
        {
            var rig = new NavRig().Init(ViewingSetup.DeviceType.MOBILE, NavigationSetupType.Type.TOUCH);
            float yaw0 = rig.Platform.transform.eulerAngles.y;
            // Began touches carry no delta, and later phases report a 10 px move to the right.
            Touch T(int id, TouchPhase phase, float x) =>
                new Touch { touchId = id, phase = phase, screenPosition = new Vector2(x, 500), delta = phase == TouchPhase.Began ? Vector2.zero : new Vector2(10, 0), startTime = 1.0 };
            Touch.SetActiveTouches(T(0, TouchPhase.Began, 400), T(1, TouchPhase.Began, 600));
            Player.Step(1f / 60f);
            // Both fingers drag right together, 10 px per frame over 15 frames.
            for (int i = 0; i < 15; i++)
            {
                Touch.SetActiveTouches(T(0, TouchPhase.Moved, 400 + 10 * i), T(1, TouchPhase.Moved, 600 + 10 * i));
                Player.Step(1f / 60f);
            }
            Assert.NotEqual(yaw0, rig.Platform.transform.eulerAngles.y);
            // The touches are cleared and a few frames run, so the gesture ends before the reset.
            Touch.SetActiveTouches();
            NavRig.Frames(5);
        }
    }
}
