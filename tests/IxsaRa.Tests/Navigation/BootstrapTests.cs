/*
 * Bootstraps the rig with NavRig for three device and navigation pairs and checks what Init
 * builds. The desktop case gets keyboard and mouse navigation with its camera, target selector,
 * actions and raycasts. The PLURAVIEW case is instantiated from its setup prefab, which the scene
 * callback sets before Init. The VIVE case checks the viewing setup it loads.
 */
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
            // The viewing setup is reparented under the platform.
            Assert.Same(rig.Platform.transform, rig.ViewingSetup.transform.parent);
            var nav = rig.Platform.GetComponent<NavigationKeyboardAndMouse>();
            Assert.NotNull(nav);
            Assert.Same(rig.ViewingSetup.GetCameraGO(0), nav.cameraGO);
            Assert.NotNull(nav.targetSelector);
            // No input assignment component is added on desktop; the navigation references the
            // asset's actions itself, as the next check shows.
            Assert.Null(rig.Platform.GetComponent<NavigationKeyboardAndMouseInputAssignment>());
            Assert.Same(rig.Action("Translate3D"), nav.translate3DIA.action);
            Assert.NotNull(NavigationInitializer.instance.cameraRaycast);
            // Both raycasts end up on the initializer's static instance.
            Assert.NotNull(NavigationInitializer.instance.depthSamplingCameraRaycast);
        }

        [Fact]
        public void PluraViewComesFromItsSetupPrefabWithItsInputsAssigned()
        {
            var setup = ScriptableObject.CreateInstance<NavigationSetupType>();
            setup.type = NavigationSetupType.Type.PLURAVIEW;
            setup.prefab = Resources.Load<GameObject>("Navigation/PluraViewNavigation");
            var rig = new NavRig().Init(ViewingSetup.DeviceType.STEREO_PROJECTION, NavigationSetupType.Type.PLURAVIEW, ni =>
            {
                // The callback runs before Init, so Init reads these private fields as if the
                // scene had set them.
                NavRig.Set(ni, "initFromPrefab", true);
                NavRig.Set(ni, "PluraViewNavigationSetup", setup);
            });
            var nav = rig.Platform.GetComponent<NavigationPluraView>();
            Assert.Same(rig.Platform.transform, rig.ViewingSetup.transform.parent);
            Assert.Same(rig.Action("Translate3D"), nav.translate3DIA.action);
            // Holding +X on Translate3D for five frames must move the platform to a positive x.
            rig.Value("Translate3D", new Vector3(1, 0, 0));
            NavRig.Frames(5);
            Assert.True(rig.Platform.transform.position.x > 0f);
        }

        [Fact]
        public void ViveLoadsTheHmdRigFromTheResourcesRoot()
        {
            var rig = new NavRig().Init(ViewingSetup.DeviceType.VIVE, NavigationSetupType.Type.HMD_CONTROLLERS);
            Assert.Equal(ViewingSetup.DeviceType.VIVE, rig.ViewingSetup.deviceType);
            Assert.Equal(ViewingSetup.ScreenType.deepScreen, rig.ViewingSetup.screenType);
        }
    }
}
