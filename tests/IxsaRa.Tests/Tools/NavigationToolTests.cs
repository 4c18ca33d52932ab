using System.Collections.Generic;
using IxsaRa.CameraRaycast;
using IxsaRa.Core;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.Tools
{
    [Collection("Engine")]
    public class NavigationToolTests
    {
        [Fact]
        public void TargetSelectionFallsBackToTheFloorForLineAndParabola()
        {
            using var rig = new ToolRig();
            var selector = rig.Rig.gameObject.AddComponent<TargetSelector>();
            rig.Step();
            Vector3 floor = rig.Rig.transform.position, start = floor + new Vector3(0, 1.6f, 0);
            bool hit = false;
            var points = new List<Vector3>();
            var info = new CameraRaycastObject.CrcHitInfo();

            selector.LineIntersection(Matrix4x4.TRS(start, Quaternion.Euler(45, 0, 0), Vector3.one), ref hit, ref points, ref info);
            Assert.True(hit);
            Assert.True(Vector3.Distance(floor + new Vector3(0, 0, 1.6f), info.point) < 0.01f);

            hit = false; points.Clear();
            selector.ParabolaIntersection(Matrix4x4.TRS(start, Quaternion.identity, Vector3.one), ref hit, ref points, ref info);
            Assert.True(hit);
            // level shot at 10 m/s from 1.6 m: lands after sqrt(2*1.6/9.81) s, 5.71 m ahead
            Assert.True(Vector3.Distance(floor + new Vector3(0, 0, 5.71f), info.point) < 0.05f);
            Assert.True(points.Count > 5);
        }
        [Fact]
        public void AOnetimeInviteCarriesTheInviterGroupAndOffsetPoseAndExpires()
        {
            using var rig = new ToolRig();
            var invites = NavigationInviteManager.instance;
            invites.SetInviteFrontalOffset(2f);
            var sent = new List<NetworkNavigationInvitePose>();
            invites.registerNavigationInvitePoseEvent.AddListener(sent.Add);

            invites.OnetimeNavigationInvite(Matrix4x4.TRS(new Vector3(1, 0, 1), Quaternion.Euler(0, 90, 0), Vector3.one), true);
            Assert.True(rig.Host.Until(() => sent.Count == 1));
            var pose = sent[0];
            Assert.Equal("tester", pose.GetInvitorName());
            Assert.Equal(NetworkNavigationInvitePose.InviteType.ONETIME, pose.GetInviteType());
            Assert.True(Vector3.Distance(new Vector3(3, 0, 1), pose.transform.localPosition) < 1e-4f); // 2 m ahead of the pose
            Assert.InRange(pose.GetRemainingLivetime(), 29f, 30f);

            pose.SetCreationTime(System.DateTime.UtcNow.AddSeconds(-31));
            Assert.Equal(0f, pose.GetRemainingLivetime());
            pose.SetInviteType(NetworkNavigationInvitePose.InviteType.CONTINUOUS);
            Assert.True(float.IsPositiveInfinity(pose.GetRemainingLivetime()));
        }
        [Fact]
        public void ANewOnetimeInviteReplacesThePreviousPoseObject()
        {
            using var rig = new ToolRig();
            var invites = NavigationInviteManager.instance;
            int children = invites.transform.childCount;

            invites.OnetimeNavigationInvite(Matrix4x4.identity);
            invites.OnetimeNavigationInvite(Matrix4x4.Translate(Vector3.right));
            rig.Step(2);
            Assert.Equal(children + 1, invites.transform.childCount);
        }
        [Fact]
        public void TheSnappingMenuMovesThePlatformToTheSceneCentreAndResetsHome()
        {
            using var rig = new ToolRig();
            var platform = IxsaRa.Navigation.NavigationInitializer.instance.GetNavigationPlatform();
            var snap = platform.GetComponent<NavigationPlatformPoseSetterExtension>();

            _ = snap.SnapToSceneCenter();
            // animated to the hall's centre (desktop: 1:1)
            Assert.True(rig.Host.Until(() => Vector3.Distance(new Vector3(1, 2, 3), platform.transform.position) < 1e-3f, 600));
            Assert.Equal(Vector3.one, platform.transform.lossyScale);

            int resets = 0;
            platform.navigationResetEvent.AddListener(() => resets++);
            snap.SnapToHomePose(); // hands over to the platform's navigation reset
            Assert.Equal(1, resets);
        }
    }
}
