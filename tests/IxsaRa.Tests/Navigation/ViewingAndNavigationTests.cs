using System;
using System.Threading.Tasks;
using IxsaRa.Navigation;
using IxsaRa.ViewingSetupModule;
using LayerControl;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.Navigation
{
    /// <summary>Viewing rig, platform pose and desktop navigation (010), bootstrapped as the start scene does it.</summary>
    [Collection("Engine")]
    public class ViewingAndNavigationTests : IDisposable
    {
        public ViewingAndNavigationTests() => Player.Reset();
        public void Dispose() => Player.Reset();

        static NavRig Desktop() => new NavRig().Init(ViewingSetup.DeviceType.DESKTOP, NavigationSetupType.Type.KEYBOARD_MOUSE);

        [Fact]
        public void RigClipPlanesFollowThePlatformScaleAndFovAndBackgroundAreApplied()
        {
            var rig = Desktop();
            var cam = rig.ViewingSetup.GetCameraGO(0).GetComponent<Camera>();
            rig.ViewingSetup.SetNearClip(0.2f);
            rig.ViewingSetup.SetFarClip(300f);
            rig.Platform.transform.localScale = Vector3.one * 2f;
            Player.Step(1f / 60f);
            Assert.Equal(0.4f, cam.nearClipPlane, 4);
            Assert.Equal(600f, cam.farClipPlane, 3);

            rig.ViewingSetup.SetFoV(75f);
            Assert.Equal(75f, cam.fieldOfView);
            Assert.Equal(75f, PlayerPrefs.GetFloat("FoV"));

            rig.ViewingSetup.SetCameraClearFlags(CameraClearFlags.SolidColor);
            rig.ViewingSetup.SetBackgroundColor(Color.red);
            Assert.Equal(CameraClearFlags.SolidColor, cam.clearFlags);
            Assert.Equal(Color.red, cam.backgroundColor);
        }

        [Fact]
        public void InstantPoseIsSetAndLateUpdateReportsMovementAndScale()
        {
            var rig = Desktop();
            bool? moving = null; float? scale = null;
            rig.Platform.navTransformMovementStateChangedEvent.AddListener(m => moving = m);
            rig.Platform.navScaleChangedEvent.AddListener(s => scale = s);
            _ = rig.Platform.ApplyNavigationPose(new Vector3(1, 0, 2), Quaternion.Euler(0, 90, 0), Vector3.one * 3,
                NavigationPlatform.TransitionType.INSTANT, NavigationPlatform.ReferenceMode.PLATFORM);
            Player.Step(1f / 60f);
            Assert.Equal(new Vector3(1, 0, 2), rig.Platform.transform.localPosition);
            Assert.True(moving);
            Assert.Equal(3f, scale);
            Player.Step(1f / 60f);
            Assert.False(moving);
        }

        [Fact]
        public void FadeToBlackMovesBehindTheCurtainAndInterpolationEasesToTheTarget()
        {
            var rig = Desktop();
            bool executedWhileBlack = false;
            Task fade = rig.Platform.ApplyNavigationPose(new Vector3(5, 0, 0), Quaternion.identity, Vector3.one,
                NavigationPlatform.TransitionType.FADE_TO_BLACK, NavigationPlatform.ReferenceMode.PLATFORM,
                transitionExecutedCallback: () => executedWhileBlack = CurtainController.Instance.GetAlpha() >= 0.99f);
            Player.Step(0.1f);
            Assert.Equal(Vector3.zero, rig.Platform.transform.localPosition);
            Assert.True(Player.StepUntil(() => fade.IsCompleted, 0.1f, 30));
            Assert.True(executedWhileBlack);
            Assert.Equal(new Vector3(5, 0, 0), rig.Platform.transform.localPosition);

            _ = rig.Platform.ApplyNavigationPose(new Vector3(5, 0, 10), Quaternion.identity, Vector3.one,
                NavigationPlatform.TransitionType.INTERPOLATION, NavigationPlatform.ReferenceMode.PLATFORM);
            NavRig.Frames(60, 1f / 60f);
            float z = rig.Platform.transform.localPosition.z;
            Assert.InRange(z, 0.5f, 9.5f);
            NavRig.Frames(100, 1f / 60f);
            Assert.Equal(10f, rig.Platform.transform.localPosition.z, 3);
        }

        [Fact]
        public void KeyboardTranslationMovesThePlatformAndSprintTriplesIt()
        {
            var rig = Desktop();
            bool manual = false;
            rig.Platform.manualNavigationInputStateChanged.AddListener(f => manual = f);
            rig.Value("Translate3D", new Vector3(0, 0, 1));
            NavRig.Frames(10);
            float walked = rig.Platform.transform.position.z;
            Assert.True(walked > 0f);
            Assert.True(manual);

            rig.Platform.transform.position = Vector3.zero;
            rig.Press("SprintModeKey");
            NavRig.Frames(10);
            Assert.Equal(walked * 3f, rig.Platform.transform.position.z, 3);

            bool reset = false;
            rig.Platform.navigationResetEvent.AddListener(() => reset = true);
            rig.Press("NavigationResetKey");
            Player.Step(1f / 60f);
            Assert.True(reset);
        }

        [Fact]
        public void SteeringClampsPitchAndSnapsScaleAtOne()
        {
            var rig = Desktop();
            var steering = rig.Platform.GetComponent<Steering>();
            steering.MapRotationInput(new Vector3(150f, 0, 0));
            Assert.Equal(65f, rig.Platform.transform.localEulerAngles.x, 2);

            rig.Platform.transform.localScale = Vector3.one * 1.01f;
            NavRig.Frames(50);
            steering.MapScaleInput(-5f);
            Assert.Equal(1f, rig.Platform.transform.localScale.x);
            steering.MapScaleInput(-5f);
            Assert.Equal(1f, rig.Platform.transform.localScale.x); // blocked for scaleLevelStopDuration
            NavRig.Frames(50, 1f / 60f);
            steering.MapScaleInput(-5f);
            Assert.True(rig.Platform.transform.localScale.x < 1f);
        }

        [Fact]
        public void TeleportHitsTheFloorPlaneMovesThereAndKeepsAnUndoHistory()
        {
            var rig = Desktop();
            var teleport = rig.Platform.GetComponent<Teleport>();
            teleport.transitionType = NavigationPlatform.TransitionType.INSTANT;
            teleport.targetSelector.staticPlaneIntersectionFlag = true;
            var pointer = Matrix4x4.TRS(new Vector3(0, 2, 0), Quaternion.LookRotation(new Vector3(0, -1, 1)), Vector3.one);

            teleport.SetTeleportState(Teleport.TeleportState.POSITION_DEF);
            teleport.UpdateTeleportRayAndCalcIntersection(pointer);
            Assert.True(teleport.hitFlag);
            teleport.SetTeleportState(Teleport.TeleportState.TRANSITION);
            Player.Step(1f / 60f);
            Assert.Equal(2f, rig.Platform.transform.position.z, 3);
            Assert.Equal(Teleport.TeleportState.OFF, teleport.teleportState);

            Assert.True(teleport.ResetNavigationToLastPose());
            Assert.False(teleport.ResetNavigationToLastPose());

            // the parabola with the selector's own sampling: a level shot at 10 m/s from 2 m lands sqrt(2*2/9.81) s later, 6.39 m ahead
            Vector3 floor = rig.Platform.transform.position;
            bool hit = false;
            var points = new System.Collections.Generic.List<Vector3>();
            var info = new IxsaRa.CameraRaycast.CameraRaycastObject.CrcHitInfo();
            teleport.targetSelector.ParabolaIntersection(Matrix4x4.TRS(floor + new Vector3(0, 2, 0), Quaternion.identity, Vector3.one), ref hit, ref points, ref info);
            Assert.True(hit);
            Assert.True(Vector3.Distance(floor + new Vector3(0, 0, 6.39f), info.point) < 0.05f);
        }

        [Fact]
        public void TappingTheTeleportKeyJumpsToTheFloorUnderTheMouse()
        {
            var rig = Desktop();
            var cam = rig.ViewingSetup.GetCameraGO(0).transform; // the rig's eye height: 1.7 m
            cam.localRotation = Quaternion.Euler(30, 0, 0);
            rig.Value("MouseScreenSpacePos", new Vector2(Screen.width / 2f, Screen.height / 2f));
            rig.Press("TeleportKey");
            Player.Step(1f / 60f);
            rig.Release("TeleportKey"); // a tap (under 0.3 s): instant teleport, no GPU hit so the floor plane is used
            NavRig.Frames(200);
            Assert.Equal(1.7f / Mathf.Tan(30f * Mathf.Deg2Rad), rig.Platform.transform.position.z, 2);
        }

        [Fact]
        public void StereoWallGetsOffAxisFrustaAndSideBySideViewports()
        {
            var rig = new NavRig().Init(ViewingSetup.DeviceType.STEREO_PROJECTION, NavigationSetupType.Type.KEYBOARD_MOUSE);
            NavRig.Frames(2);
            var left = rig.ViewingSetup.GetCameraGO(0).GetComponent<Camera>();
            var right = rig.ViewingSetup.GetCameraGO(1).GetComponent<Camera>();
            Assert.Equal(-0.032f, left.transform.localPosition.x, 4);
            Assert.Equal(0f, left.rect.x);
            Assert.Equal(0.5f, right.rect.x);
            Assert.Equal(0.5f, right.rect.width);
            // Left eye sits left of the screen centre, so its frustum is shifted right: m02 = (r + l) / (r - l) > 0.
            Assert.True(left.projectionMatrix.m02 > 0f);
            Assert.True(right.projectionMatrix.m02 < 0f);
            Assert.Equal(7680, Screen.width);
        }

        [Fact]
        public void StereoWallFrustaFollowTheTrackedHead()
        {
            var rig = new NavRig().Init(ViewingSetup.DeviceType.STEREO_PROJECTION, NavigationSetupType.Type.KEYBOARD_MOUSE);
            NavRig.Frames(2);
            var left = rig.ViewingSetup.GetCameraGO(0).GetComponent<Camera>();
            float centred = left.projectionMatrix.m02;
            rig.ViewingSetup.headGO.transform.localPosition += new Vector3(1f, 0, 0); // the tracked head steps right of the screen centre
            NavRig.Frames(1);
            Assert.True(left.projectionMatrix.m02 < centred - 0.1f); // the eye's frustum now leans left
        }
    }
}
