/*
 * Tests helpers that act on the local user in the hall, advancing the engine with Player.Step or
 * host.Until. Walking into a church entrance trigger moves the navigation platform so the camera
 * lands at a fixed point inside, unless the platform is scaled above ten. AnchorDebug logs each
 * new AR anchor and releases it. A gamepad bindings card appears in front of the eye only while
 * its key is held.
 */
using IxsaRa.Core;
using IxsaRa.Navigation;
using IxsaRa.Tests.AppStart;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR.ARFoundation;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    [Collection("Engine")]
    public class TeleportAndDebugHelperTests
    {
        /// <summary>
        /// The camera's expected position after teleporting; only its x and z are compared, through
        /// Flat.
        /// </summary>
        static readonly Vector3 ChurchInside = new Vector3(4.648725f, -12.9686f, 33.64697f);

        /// <summary>The user's body collider (CollisionResponse on the head) and a church entrance trigger 2 m ahead of it.</summary>
        static (NavigationPlatform, GameObject) UserBeforeTheChurch(AppStartHost host)
        {
            host.EnterHall();
            GameObject head = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0);
            var body = new GameObject("BodyCollider");
            // The body collider is a child of the head camera, so it moves wherever the camera is
            // carried.
            body.transform.SetParent(head.transform, false);
            body.AddComponent<SphereCollider>().radius = 0.3f;
            body.AddComponent<CollisionResponse>();
            var entrance = GameObject.CreatePrimitive(PrimitiveType.Cube);
            entrance.name = "ChurchEntrance2Trigger";
            entrance.GetComponent<BoxCollider>().isTrigger = true;
            // The trigger is placed 2 m along the head's forward direction, so it does not overlap
            // the user at the start.
            entrance.transform.position = head.transform.position + head.transform.forward * 2f;
            Player.Step(AppStartHost.Dt);
            return (UserManager.instance.GetLocalUser().GetNavigationPlatform(), entrance);
        }

        [Fact]
        public void WalkingIntoAChurchEntranceTeleportsTheUserInside()
        {
            using var host = new AppStartHost();
            var (platform, entrance) = UserBeforeTheChurch(host);
            // The user starts more than 10 m from the inside point, so arriving there can only
            // come from the teleport.
            Assert.True(Vector3.Distance(ChurchInside, platform.mainCamera.transform.position) > 10);

            // Shifting the platform by the entrance minus the camera position puts the camera
            // exactly at the trigger's centre.
            platform.transform.position += entrance.transform.position - platform.mainCamera.transform.position; // the user walks in
            // Height is left out of the comparison, and 10 is Until's bound.
            Assert.True(host.Until(() => Vector3.Distance(new Vector3(ChurchInside.x, 0, ChurchInside.z), Flat(platform.mainCamera.transform.position)) < 0.01f, 10));
            // The yaw after the teleport is checked to one decimal place.
            Assert.Equal(223.059f, platform.mainCamera.transform.eulerAngles.y, 1);
        }

        [Fact]
        public void AUserScaledAboveTenIsNotTeleported()
        {
            using var host = new AppStartHost();
            var (platform, entrance) = UserBeforeTheChurch(host);
            // Scale 11 is above the limit, so the platform must stay exactly where the walk put it
            // through two steps.
            platform.transform.localScale = Vector3.one * 11;
            platform.transform.position += entrance.transform.position - platform.mainCamera.transform.position;
            Vector3 at = platform.transform.position;
            Player.Step(AppStartHost.Dt); Player.Step(AppStartHost.Dt);
            Assert.Equal(at, platform.transform.position);
        }

        [Fact]
        public void AnchorDebugLogsEachNewAnchorsPoseAndReleasesIt()
        {
            // There is no host here, so the player is reset on entry and again at the end.
            Player.Reset();
            var origin = new GameObject("XR Origin");
            var anchors = origin.AddComponent<ARAnchorManager>();
            new GameObject("AnchorDebug").AddComponent<AnchorDebug>();
            var log = new System.Collections.Generic.List<string>();
            // Log messages are recorded only during the steps; the handler is removed before the
            // assertions.
            Application.LogCallback record = (text, stack, type) => log.Add(text);
            Application.logMessageReceived += record;
            Player.Step(AppStartHost.Dt);

            // Result waits for the asynchronous add, so the anchor exists before the steps run.
            ARAnchor anchor = anchors.TryAddAnchorAsync(new Pose(new Vector3(1, 2, 3), Quaternion.identity)).Result.value;
            for (int i = 0; i < 3; i++) Player.Step(AppStartHost.Dt);
            Application.logMessageReceived -= record;
            // Unity's == reports a destroyed anchor as null.
            Assert.True(anchor == null); // released
            Assert.Contains(log, l => l.StartsWith("++A Anchor: " + new Vector3(1, 2, 3)));
            Player.Reset();
        }

        [Fact]
        public void HoldingTheBindingsKeyShowsTheGamepadBindingsHalfAMetreInFrontOfTheEyes()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var card = new GameObject("GamepadBindings");
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.transform.SetParent(card.transform, false);
            card.AddComponent<GamepadBindingsVisualization>().quad = quad;
            Player.Step(AppStartHost.Dt);
            Assert.False(quad.activeSelf);

            var key = ApplicationManager.instance.ixsaraIA.FindAction("InputBindingsImageKey");
            key.Press();
            Player.Step(AppStartHost.Dt);
            Transform eye = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).transform;
            Assert.True(quad.activeSelf);
            // The card sits 0.5 m ahead of the eye, scaled by the eye's lossyScale.x. At a user
            // scale of 2 that puts it 1 m ahead, within a tolerance of 1e-3.
            Assert.True(Vector3.Distance(eye.position + eye.forward * 0.5f * eye.lossyScale.x, card.transform.position) < 1e-3f);
            key.Release();
            Player.Step(AppStartHost.Dt);
            Assert.False(quad.activeSelf);
        }

        /// <summary>
        /// Drops the height so only the horizontal position is compared.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);
    }
}
