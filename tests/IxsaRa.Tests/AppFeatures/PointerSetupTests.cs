/*
 * Checks that entering the hall gives the first interaction origin the pointer parts that fit the
 * device: a UI-raycasting pointer and a RayPointer with no touch proxy on desktop, and a touch
 * proxy with no mouse proxy on mobile. Each test then moves the mouse or a touch and, after one
 * frame, uses AssertAlong to check that the origin lies on the main camera's ray through that
 * screen point.
 */
using IxsaRa.RayPointer;
using IxsaRa.Tests.AppStart;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>PointersAndInteractionsInitializer equipping interaction origins per device type.</summary>
    [Collection("Engine")]
    public class PointerSetupTests
    {
        static void Frames(int n) { for (int i = 0; i < n; i++) Player.Step(AppStartHost.Dt); }

        /// <summary>
        /// Passes when the origin is within 1e-3 of the ray's start and its forward is within 0.1
        /// degrees of the ray's direction.
        /// </summary>
        static void AssertAlong(Ray ray, Transform origin)
        {
            Assert.True(Vector3.Distance(ray.origin, origin.position) < 1e-3f);
            Assert.True(Vector3.Angle(ray.direction, origin.forward) < 0.1f);
        }

        [Fact]
        public void TheDesktopRigsMouseOriginGetsAPointerThatFollowsTheMouseRay()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var origin = ViewingSetupManager.instance.GetViewingSetup().interactionOriginList[0];
            Assert.True(origin.GetComponent<Pointer>().activeUIRaycast);
            Assert.NotNull(origin.GetComponent<RayPointer.RayPointer>());
            Assert.Null(origin.GetComponent<PointerProxyTouch>());

            var screen = new Vector2(Screen.width * 0.25f, Screen.height * 0.75f);
            Mouse.current.position.value = screen;
            Frames(1);
            AssertAlong(Camera.main.ScreenPointToRay(screen), origin.transform);
        }

        [Fact]
        public void TheMobileRigsTouchOriginFollowsTheFirstMovingTouchOnly()
        {
            using var host = new AppStartHost();
            host.EnterHall(ViewingSetup.DeviceType.MOBILE, NavigationSetupType.Type.TOUCH);
            var origin = ViewingSetupManager.instance.GetViewingSetup().interactionOriginList[0];
            Assert.Null(origin.GetComponent<PointerProxyMouse>());
            Assert.NotNull(origin.GetComponent<PointerProxyTouch>());

            var at = new Vector2(Screen.width * 0.6f, Screen.height * 0.4f);
            Touch.SetActiveTouches(new Touch { touchId = 1, screenPosition = at, phase = TouchPhase.Began });
            Frames(1);
            AssertAlong(Camera.main.ScreenPointToRay(at), origin.transform);

            // a touch held still leaves the pointer where it was
            Touch.SetActiveTouches(new Touch { touchId = 1, screenPosition = new Vector2(10, 10), phase = TouchPhase.Stationary });
            // The stationary touch at (10, 10) must not move the pointer, so the origin is still
            // on the ray through the first touch point.
            Frames(1);
            AssertAlong(Camera.main.ScreenPointToRay(at), origin.transform);
        }
    }
}
