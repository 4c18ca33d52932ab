using System.Linq;
using IxsaRa.Core;
using IxsaRa.Navigation;
using IxsaRa.OldUI;
using IxsaRa.Tests.Tools;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace IxsaRa.Tests.AppFeatures
{
    [Collection("Engine")]
    public class MobileMenuTests
    {
        /// <summary>Three fingers moving together by dy pixels a frame, for n frames; then lifted for 0.5 s (so that the next
        /// touch is no double tap).</summary>
        static void Swipe(ToolRig rig, float dy, int n = 3)
        {
            for (int i = 0; i < n; i++)
            {
                var phase = i == 0 ? TouchPhase.Began : TouchPhase.Moved;
                Touch.SetActiveTouches(Enumerable.Range(0, 3).Select(k => new Touch { touchId = k + 1, screenPosition = new Vector2(300 + 100 * k, 600 + dy * i), delta = new Vector2(0, dy), phase = phase }).ToArray());
                rig.Step();
            }
            Touch.SetActiveTouches();
            rig.Step(30);
        }

        [Fact]
        public void AThreeFingerSwipeDownOpensTheToolsOverlayAndASwipeUpClosesIt()
        {
            using var rig = new ToolRig();
            // the mobile navigation platform's touch navigation (not started: the desktop rig drives the hall) with its tools menu
            var mobile = new GameObject("MobileNavigationPlatform");
            mobile.AddComponent<NavigationTouchAndAR>().enabled = false;
            mobile.AddComponent<MobileToolsMenu>();
            rig.Step();
            var overlay = MenuManager.instance.GetComponentInChildren<MobilesMenuOverlay>(true);
            Assert.True(overlay.IsInactive());

            Swipe(rig, 8); // upwards: nothing to close
            Assert.True(overlay.IsInactive());
            Swipe(rig, -8);
            rig.Step(20); // the 0.75 s slide
            Assert.True(overlay.IsActive());
            Swipe(rig, 8);
            rig.Step(20);
            Assert.True(overlay.IsInactive());
        }
    }
}
