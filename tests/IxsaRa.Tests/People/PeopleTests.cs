using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IxsaRa.People;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using UnityEngine.XR.Hands;
using Xunit;
using Avatar = IxsaRa.People.Avatar;

namespace IxsaRa.Tests.People
{
    /// <summary>Avatars, asset bundles, hand sync and body-pose helpers (017), offline (no room server: properties apply locally).</summary>
    [Collection("Engine")]
    public class PeopleTests : IDisposable
    {
        public PeopleTests() { Player.Reset(); new GameObject("Network").AddComponent<global::TelneMex.NetworkConnection>(); }
        public void Dispose() => Player.Reset();

        /// <summary>As the avatar manager makes one: a network object with its registration options and name.</summary>
        static Avatar NewAvatar() => (Avatar)global::TelneMex.NetworkObject.AddNetworkObjectComponent<Avatar>(new GameObject("Avatar"),
            global::TelneMex.NetworkRegistrationMode.FromLocal, global::TelneMex.PersistenceLevel.Session, "Avatar_1");

        static Avatar LocalAvatar()
        {
            var avatar = NewAvatar();
            avatar.Initialize(true);
            return avatar;
        }

        [Fact]
        public void LocalAvatarLoadsItsModelAndTheSettersDriveItsParts()
        {
            int changed = 0;
            var avatar = NewAvatar();
            avatar.AddAvatarChangedListener(() => changed++);
            avatar.Initialize(true);
            Assert.Equal(1, changed);
            Assert.False(avatar.GetHeadGO().transform.Find("HMD").gameObject.activeSelf); // hidden for self

            avatar.SetUserName("Ada");
            Assert.Equal("Ada", avatar.transform.Find("FemaleHMD(Clone)/NameTag/Text").GetComponent<TMP_Text>().text);
            avatar.SetPlatformPosition(new Vector3(1, 0, 2));
            avatar.SetPlatformScale(2f);
            avatar.SetHeadPosition(new Vector3(0, 1.7f, 0));
            Assert.Equal(new Vector3(1, 0, 2), avatar.GetPlatformPosition());
            Assert.Equal(2f, avatar.GetPlatformScale());
            Assert.Equal(new Vector3(0, 1.7f, 0), avatar.GetHeadGO().transform.localPosition);

            bool? hands = null;
            avatar.AddHandTrackingStateChangedListener(h => hands = h);
            avatar.SetHandTrackingState(Tracking.RIGHT_HAND | Tracking.LEFT_CONTROLLER);
            Assert.True(hands);
            var model = avatar.transform.Find("FemaleHMD(Clone)/Platform_galdatec_FemaleHMD/TrackingSpaceOffset_galdatec_FemaleHMD"); // networked parts named per model
            Assert.True(model.Find("RightHand").gameObject.activeSelf);
            Assert.False(model.Find("RightController_galdatec_FemaleHMD").gameObject.activeSelf);
            Assert.True(model.Find("LeftController_galdatec_FemaleHMD").gameObject.activeSelf);

            var events = new GameObject("RightHandTracking").AddComponent<XRHandTrackingEvents>();
            avatar.SetRightHandTrackingEvents(events);
            Assert.Same(events, model.Find("RightHand/Skeleton").GetComponent<XRHandSkeletonDriver>().handTrackingEvents);
        }

        [Fact]
        public void NameTagFadesInAndFollowsTransparencyAndAbsenceSwapsTheModel()
        {
            var avatar = LocalAvatar();
            var image = avatar.transform.Find("FemaleHMD(Clone)/NameTag/Background").GetComponent<Image>();
            Assert.Equal(0f, image.color.a); // fully transparent at the start of the fade-in
            NavFrames(40);
            Assert.Equal(1f, image.color.a, 3);
            avatar.SetTransparency(0.25f);
            Assert.Equal(0.75f, image.color.a, 3);

            avatar.SetUserPresenceState(false);
            Assert.NotNull(avatar.transform.Find("AbsentHMD(Clone)"));
            NavFrames(1);
            Assert.Null(avatar.transform.Find("FemaleHMD(Clone)"));
            avatar.SetUserPresenceState(true);
            Assert.NotNull(avatar.transform.Find("FemaleHMD(Clone)"));
        }

        static void NavFrames(int n) { for (int i = 0; i < n; i++) Player.Step(1f / 30f); }

        [Fact]
        public void BundlesAreDownloadedOnceAndTheirPrefabsHandedToEveryRequest()
        {
            int requests = 0;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            var server = new Thread(() =>
            {
                try
                {
                    while (http.IsListening)
                    {
                        var ctx = http.GetContext();
                        Interlocked.Increment(ref requests);
                        byte[] body = ctx.Request.Url.AbsolutePath.EndsWith("avatars")
                            ? Encoding.UTF8.GetBytes("{\"assets\":{\"Robot\":{\"name\":\"Robot\",\"children\":[{\"name\":\"Visor\"}]}}}")
                            : new byte[0];
                        ctx.Response.StatusCode = body.Length > 0 ? 200 : 404;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true };
            server.Start();
            try
            {
                string url = $"http://127.0.0.1:{port}/bundles/{AssetBundleLoader.GetPlatformName()}/avatars";
                var results = new List<(string error, GameObject prefab)>();
                AssetBundleLoader.LoadAsset(url, "Robot", (e, p) => results.Add((e, p)));
                AssetBundleLoader.LoadAsset(url, "Robot", (e, p) => results.Add((e, p)));
                Assert.True(Player.StepUntil(() => results.Count == 2, 1f / 60f, 1000, 5));
                AssetBundleLoader.LoadAsset(url, "Robot", (e, p) => results.Add((e, p)));
                Assert.True(Player.StepUntil(() => results.Count == 3, 1f / 60f, 1000, 5));
                Assert.All(results, r => Assert.Equal("Robot", r.prefab.name));
                Assert.NotNull(results[2].prefab.transform.Find("Visor"));
                Assert.Equal(1, requests);

                string missing = null;
                AssetBundleLoader.LoadAsset($"http://127.0.0.1:{port}/nothing", "Robot", (e, p) => missing = e);
                Assert.True(Player.StepUntil(() => missing != null, 1f / 60f, 1000, 5));
            }
            finally { http.Stop(); }
        }

        [Fact]
        public void HandJointsSyncTrackedComponentsOrFullPoses()
        {
            GameObject Hand(string name)
            {
                var root = new GameObject(name);
                var joint = new GameObject("Index"); joint.transform.SetParent(root.transform);
                foreach (var go in new[] { root, joint })
                {
                    var j = go.AddComponent<TrackedHandJoint>();
                    Tests.Navigation.NavRig.Set(j, "trackXRot", true);
                    Tests.Navigation.NavRig.Set(j, "trackYPos", go == root);
                }
                return root;
            }
            var tracked = Hand("Tracked");
            tracked.transform.localPosition = new Vector3(0, 1.2f, 0);
            tracked.transform.Find("Index").localEulerAngles = new Vector3(30, 0, 0);
            var visual = Hand("Visual");
            var visualizer = visual.AddComponent<NetworkHandVisualizer>();
            var trackedJoints = new List<TrackedHandJoint>(tracked.GetComponentsInChildren<TrackedHandJoint>());
            visualizer.VerifyJoints(trackedJoints);

            var data = new List<float>();
            foreach (var j in trackedJoints) data.AddRange(j.GetTrackedData());
            Assert.Equal(3, data.Count);
            visualizer.SetHandData(data);
            Assert.Equal(1.2f, visual.transform.localPosition.y, 4);
            Assert.Equal(30f, visual.transform.Find("Index").localEulerAngles.x, 3);

            var full = new List<float>();
            tracked.transform.localPosition = new Vector3(0.5f, 1, 0);
            foreach (var j in trackedJoints) full.AddRange(j.GetFullData());
            visualizer.SetHandData(full);
            Assert.Equal(0.5f, visual.transform.localPosition.x, 4);
        }

        [Fact]
        public void BodyPoseHelpersPlaceBaseTorsoAndModel()
        {
            var platform = new GameObject("Platform");
            var head = new GameObject("Head"); head.transform.SetParent(platform.transform);
            head.transform.localPosition = new Vector3(0.3f, 1.7f, 0);
            head.transform.localRotation = Quaternion.Euler(45, 0, 0); // looking 45° down
            var baseGO = new GameObject("Base"); baseGO.transform.SetParent(head.transform, false);
            var updater = baseGO.AddComponent<BaseHeightUpdater>();
            updater.platform = platform; updater.head = head;

            var torsoGO = new GameObject("Torso"); torsoGO.transform.SetParent(head.transform, false);
            var torso = torsoGO.AddComponent<VerticalTorsoEstimation>(); // aligns to its parent, the head
            var models = new List<GameObject> { new GameObject("A"), new GameObject("B") };
            var switcher = new GameObject("Switch").AddComponent<SwitchModel>();
            switcher.objects = models;
            switcher.index = 1;
            Player.Step(1f / 60f);

            Assert.Equal(new Vector3(0, -1.7f, 0), baseGO.transform.localPosition);
            Assert.Equal(0.3f, torso.transform.position.x, 4);
            Assert.Equal(-0.11f, torso.transform.position.z, 4); // half way to looking straight down: torso 11 of 22 cm behind the head
            Assert.Equal(0f, torso.transform.eulerAngles.x, 3); // upright
            Assert.False(models[0].activeSelf);
            Assert.True(models[1].activeSelf);
        }
    }
}
