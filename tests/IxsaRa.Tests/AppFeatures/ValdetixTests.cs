/*
 * Tests of the Valdetix scene logic, each starting an app host, entering the hall and then moving
 * frames forward with host.Until and a condition that never holds, so the call only lets frames
 * pass up to its limit. The first test fires PVS cell entries by hand and checks that the camera
 * background, the entrance arrows and the steering speeds switch between the inside and outside
 * settings. The second checks that a ViewDependentLight keeps its pitch while its yaw follows the
 * local head. The third starts on a headset, jumps to a seeded POI and checks that only a platform
 * rotation made more than eighty frames after the jump gets its pitch and roll levelled.
 */
using IxsaRa.Core;
using IxsaRa.Navigation;
using IxsaRa.POI;
using IxsaRa.PVS;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The Valdetix scene logic in the hall the app entered.</summary>
    [Collection("Engine")]
    public class ValdetixTests
    {
        [Fact]
        public void EnteringInsideAndOutsideCellsSwitchesBackgroundArrowsAndSteeringSpeeds()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            // The root is fetched while inactive so the arrows can be found and the manager added
            // before activation runs its start-up code.
            GameObject root = SceneFields.InactiveRoot("Valdetix");
            GameObject[] arrows = { root.Child("ChurchEntrance1Arrow"), root.Child("ChurchEntrance2Arrow"), root.Child("Entrances").Child("ChurchEntrance3Arrow") };
            root.AddComponent<ValdetixManager>();
            root.SetActive(true);
            // Two frames let the manager start and hook itself up before the cell events are
            // fired.
            host.Until(() => false, 2);
            Camera eye = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).GetComponent<Camera>();
            Assert.NotNull(eye.transform.Find("CameraCollisionResponse(Clone)").GetComponent<CollisionResponse>()); // the camera's collision body
            Steering steering = UserManager.instance.GetLocalUser().GetNavigationPlatform().GetComponentInChildren<Steering>();
            Assert.NotNull(steering);

            // the PVS runtime reports the cell the camera entered (the hall has no PVS cells here)
            PVSRuntime pvs = NexusLoaderManager.instance.pvsRuntime;
            // An inside cell: the background becomes a dark solid colour, the arrows are hidden
            // and steering slows down.
            pvs.onEnterCell.Invoke(new PVSRuntime.PVSConfig.PVSCell { name = "01InsideGrabkammmer" });
            host.Until(() => false, 2);
            Assert.Equal(CameraClearFlags.SolidColor, eye.clearFlags);
            Assert.Equal(new Color(0.1f, 0.1f, 0.1f), eye.backgroundColor);
            Assert.All(arrows, a => Assert.False(a.activeSelf));
            // Both speeds are compared in one assertion as a tuple, translation first, then
            // rotation.
            Assert.Equal((1.5f, 25f), (steering.transVel, steering.rotVel));

            // Entering the outside cell undoes each change: skybox, visible arrows and the faster
            // speeds.
            pvs.onEnterCell.Invoke(new PVSRuntime.PVSConfig.PVSCell { name = "Outside" });
            host.Until(() => false, 2);
            Assert.Equal(CameraClearFlags.Skybox, eye.clearFlags);
            Assert.All(arrows, a => Assert.True(a.activeSelf));
            Assert.Equal((3f, 35f), (steering.transVel, steering.rotVel));
        }

        [Fact]
        public void LightTurnsWithTheLocalHeadThirtyDegreesBehind()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var light = new GameObject("Sun").AddComponent<Light>();
            light.transform.eulerAngles = new Vector3(50, 0, 0);
            light.gameObject.AddComponent<ViewDependentLight>();
            GameObject head = AvatarManager.instance.GetLocalAvatar().GetHeadGO();
            host.Until(() => false, 2);
            // Mathf.Repeat keeps the expected yaw in the 0 to 360 range that eulerAngles reports;
            // a head yaw of 10 gives 340. The last argument compares to one decimal place.
            Assert.Equal(Mathf.Repeat(head.transform.eulerAngles.y - 30f, 360f), light.transform.eulerAngles.y, 1);
            // The 50 degree pitch set before the component was added must stay unchanged.
            Assert.Equal(50f, light.transform.eulerAngles.x, 1);
        }

        [Fact]
        public void OnAHeadsetTheFirstMoveLaterThanEightyFramesAfterAPoiJumpLevelsTheHorizon()
        {
            using var host = new AppStartHost();
            // The POI is seeded before entering the hall so the POI manager finds it when the hall
            // loads.
            AppModules.PoiNavigationTests.SeedPois(host, AppModules.PoiNavigationTests.Poi("Tank", 0, AppModules.PoiNavigationTests.Pose("Default", 5, 5)));
            host.EnterHall(ViewingSetup.DeviceType.QUEST, NavigationSetupType.Type.HMD_CONTROLLERS); // a headset start
            new GameObject("Valdetix").AddComponent<ValdetixManager>();
            host.Until(() => false, 2);
            var pois = POIManager.instance;
            Assert.True(host.Until(() => pois.availablePOIs.Count == 1));
            Transform platform = UserManager.instance.GetLocalUser().GetNavigationPlatform().transform;

            Assert.True(pois.SetActivePOIByTitle("Tank"));
            // The jump frame is the reference for the eighty-frame settling window checked below.
            int jump = Time.frameCount;
            Assert.True(host.Until(() => Vector3.Distance(platform.position, new Vector3(5, 0, 5)) < 0.01f));
            // The platform has to arrive within the window, so the next rotation still counts as a
            // move right after the jump.
            Assert.True(Time.frameCount < jump + 80);
            platform.rotation = Quaternion.Euler(10, 90, 5); // a move right after the jump is left as it is
            host.Until(() => false, 2);
            // The 10 degree pitch survives, which shows no levelling happened inside the window.
            Assert.Equal(10f, platform.eulerAngles.x, 1);

            // Frames pass until the window is over, at most 200.
            host.Until(() => Time.frameCount > jump + 80, 200);
            platform.rotation = Quaternion.Euler(-10, 90, 5); // the first move once the jump has settled
            // Mathf.DeltaAngle is needed because eulerAngles reads -10 as 350; DeltaAngle(0, 350)
            // gives -10, so only a real zero passes.
            Assert.True(host.Until(() => Mathf.Abs(Mathf.DeltaAngle(0, platform.eulerAngles.x)) < 0.01f && Mathf.Abs(Mathf.DeltaAngle(0, platform.eulerAngles.z)) < 0.01f));
            // Levelling leaves the yaw of 90 as it was.
            Assert.Equal(90f, platform.eulerAngles.y, 1);
        }
    }
}
