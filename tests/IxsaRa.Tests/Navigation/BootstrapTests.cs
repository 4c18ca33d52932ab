using System;
using IxsaRa.Navigation;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.Navigation
{
    [Collection("Engine")]
    public class BootstrapTests : IDisposable
    {
        public BootstrapTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        [Fact]
        public void DesktopBootstrapParentsTheRigUnderANavigationPlatformWithKeyboardMouseNavigation()
        {
            var rig = new NavRig();
            rig.Init(ViewingSetup.DeviceType.DESKTOP, NavigationSetupType.Type.KEYBOARD_MOUSE);

            Assert.Equal("NavigationPlatform", rig.Platform.name);
            Assert.Same(rig.Platform.transform, rig.ViewingSetup.transform.parent);
            var nav = rig.Platform.GetComponent<NavigationKeyboardAndMouse>();
            Assert.NotNull(nav);
            Assert.Same(rig.ViewingSetup.GetCameraGO(0), nav.cameraGO);
            Assert.NotNull(nav.targetSelector);
            Assert.Null(rig.Platform.GetComponent<NavigationKeyboardAndMouseInputAssignment>());
            Assert.Same(rig.Action("Translate3D"), nav.translate3DIA.action);
            Assert.NotNull(NavigationInitializer.instance.cameraRaycast);
            Assert.NotNull(NavigationInitializer.instance.depthSamplingCameraRaycast);
        }
    }
}
