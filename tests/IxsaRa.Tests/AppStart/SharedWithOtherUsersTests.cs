/*
 * Tests that what one user does in a shared room shows up under a second client's connection. Each
 * test builds a ToolRig or AppStartHost, joins a second client with SceneSessionTests.SecondClient
 * and drives tools, input actions or avatar transforms on the host side. It then polls with Until,
 * mostly with a bound of 300, until matching components appear under the other connection's
 * hierarchy. Local results are read first, such as polyline points, distance text or warning
 * objects, and are then compared with the other client's copies.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using IxsaRa.Core;
using IxsaRa.Interactables;
using IxsaRa.People;
using IxsaRa.SceneObjects;
using IxsaRa.Tests.Tools;
using IxsaRa.UI;
using IxsaRa.ViewingSetupModule;
using TelneMex;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using Xunit;
using Avatar = IxsaRa.People.Avatar;

namespace IxsaRa.Tests.AppStart
{
    /// <summary>What the program creates in the room reaches a second user's client.</summary>
    [Collection("Engine")]
    public class SharedWithOtherUsersTests
    {
        /// <summary>
        /// Searches all children of the other connection, inactive ones included, so callers that
        /// care about visibility check activeSelf or enable flags themselves.
        /// </summary>
        static T[] Theirs<T>(NetworkConnection other) where T : Component => other.GetComponentsInChildren<T>(true);

        /// <summary>
        /// Positions count as equal within 0.01 units, which absorbs float error from network
        /// transfer.
        /// </summary>
        static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.01f;

        /// <summary>
        /// Puts a thin slab across the camera's view so that drags have a surface to hit. For a
        /// forward of (0,0,1) the size is (20,20,0.1), a slab 0.1 thick centred 5.05 ahead, so its
        /// near face lies 5 units out, where callers place their points. It returns the camera
        /// position and axes as they were when the wall was placed.
        /// </summary>
        static (Vector3 cam, Vector3 fwd, Vector3 right) FacingAWall(ToolRig rig)
        {
            Transform c = rig.Camera.transform;
            Vector3 fwd = c.forward, abs = new Vector3(Mathf.Abs(fwd.x), Mathf.Abs(fwd.y), Mathf.Abs(fwd.z));
            rig.Wall(c.position + fwd * 5.05f, Vector3.one * 20 - abs * 19.9f);
            return (c.position, fwd, c.right);
        }

        [Fact]
        public void AMeasurementsLineSpheresAndDistanceReachTheOtherUser()
        {
            using var rig = new ToolRig();
            NetworkConnection other = SceneSessionTests.SecondClient(rig.Host, rig.Host.Scene);
            rig.Select<MeasurementTool>();
            var (cam, fwd, right) = FacingAWall(rig);
            // The two ends lie 1.5 apart along the camera's right axis, which is why the distance
            // text is expected to start with "Dist: 1.".
            Vector3 a = cam + fwd * 5f - right * 0.75f, b = cam + fwd * 5f + right * 0.75f;
            rig.Drag(a, b);
            // Single requires exactly one measurement polyline on the host, inactive ones
            // included. Its points are the reference for the other client's copy.
            var mine = Object.FindObjectsOfType<NetworkLineRenderer>(true).Single(l => l.name.EndsWith("_MeasurementPolyline")).GetControlPoints();

            // The other client's line must be active and carry the very same points in the same
            // order.
            Assert.True(rig.Host.Until(() => Theirs<NetworkLineRenderer>(other).Any(l => l.gameObject.activeSelf && l.GetControlPoints().SequenceEqual(mine)), 300));
            // Expects exactly two primitives, one at each point of the two-point line.
            Assert.True(rig.Host.Until(() => Theirs<NetworkGeometryPrimitive>(other).Count(s => mine.Any(p => Near(s.transform.position, p))) == 2, 300));
            // The text is read from the host's own display, so the following check compares the
            // exact string on both clients.
            string distance = Object.FindObjectsOfType<UIBoard>().Single(u => u.transform.root.name.EndsWith("_MeasurementDisplay")).GetText();
            Assert.StartsWith("Dist: 1.", distance);
            Assert.True(rig.Host.Until(() => Theirs<UIBoard>(other).Any(t => t.GetText() == distance), 300));
        }

        [Fact]
        public void AScribbleReachesTheOtherUser()
        {
            using var rig = new ToolRig();
            NetworkConnection other = SceneSessionTests.SecondClient(rig.Host, rig.Host.Scene);
            rig.Select<ScribbleTool>();
            var (cam, fwd, right) = FacingAWall(rig);
            // Drags 2 units across the wall at the same 5-unit depth.
            rig.Drag(cam + fwd * 5f - right, cam + fwd * 5f + right);

            var mine = Object.FindObjectsOfType<NetworkLineRenderer>(true).Single(l => l.name.EndsWith("_Scribble")).GetControlPoints();
            // More than two points shows that the drag recorded points between its two ends.
            Assert.True(mine.Count > 2);
            // Unlike the measurement test, this check does not require the line to be active.
            Assert.True(rig.Host.Until(() => Theirs<NetworkLineRenderer>(other).Any(l => l.GetControlPoints().SequenceEqual(mine)), 300));
        }

        [Fact]
        public void TheFlashlightLightsOnTheOtherUsersClient()
        {
            using var rig = new ToolRig();
            NetworkConnection other = SceneSessionTests.SecondClient(rig.Host, rig.Host.Scene);
            var tool = rig.Select<FlashlightTool>();
            // The button is held for two steps and then released, with one more step so that the
            // release is processed.
            rig.Action("MouseButtonLeft").Press(); rig.Step(2); rig.Action("MouseButtonLeft").Release(); rig.Step();

            // The other client's light must be enabled and use the tool's own colour.
            Assert.True(rig.Host.Until(() => Theirs<Light>(other).Any(l => l.enabled && l.color == tool.color), 300));
        }

        [Fact]
        public void TheTeleportTargetAndPosePreviewShowOnTheOtherUsersClient()
        {
            using var rig = new ToolRig();
            NetworkConnection other = SceneSessionTests.SecondClient(rig.Host, rig.Host.Scene);
            // Pitches the camera 30 degrees down so that the centred pointer aims below the
            // horizon.
            rig.Camera.transform.localRotation = Quaternion.Euler(30, 0, 0);
            rig.Action("MouseScreenSpacePos").SetValue(new Vector2(Screen.width / 2f, Screen.height / 2f));
            rig.Action("TeleportKey").Press();
            // The key stays pressed while both checks run, because the target only shows while it
            // is held.
            rig.Step(40); // held: the target is being placed

            // An enabled prefab that has children means the target marker was built on the other
            // client.
            Assert.True(rig.Host.Until(() => Theirs<NetworkGeometryPrefab>(other).Any(p => p.GetEnableFlag() && p.transform.childCount > 0), 300));
            Assert.True(rig.Host.Until(() => Theirs<NetworkLineRenderer>(other).Any(l => l.gameObject.activeSelf && l.GetControlPoints().Count > 0), 300));
            rig.Action("TeleportKey").Release();
            // After release, no enabled prefab may remain on the other client.
            Assert.True(rig.Host.Until(() => !Theirs<NetworkGeometryPrefab>(other).Any(p => p.GetEnableFlag()), 300));
        }

        [Fact]
        public void TheSettingsAndSceneSelectionMenusOpenOnTheOtherUsersClient()
        {
            // yard: true sets up the second scene as well. The scene list check below expects two
            // entries.
            using var rig = new ToolRig(yard: true);
            NetworkConnection other = SceneSessionTests.SecondClient(rig.Host, rig.Host.Scene);
            rig.Select<SettingsTool>();
            // The board title carries the name of the user who opened it.
            Assert.True(rig.Host.Until(() => Theirs<UIBoard>(other).Any(b => b.GetText() == "Settings\nby <tester>"), 300));
            rig.Select<RayPointerTool>(); // closes it
            rig.Step(2);
            rig.Select<SceneSelectionTool>();
            // The scene selection list on the other client must show two scenes.
            Assert.True(rig.Host.Until(() => Theirs<SceneListView>(other).Any(l => l.GetEntries().Count == 2), 300));
        }
        [Fact]
        public void TheAvatarsPlatformHeadAndHandPosesReachTheOtherUserAlsoAfterAReconnect()
        {
            using var host = new AppStartHost();
            var s = host.EnterHall();
            NetworkConnection other = SceneSessionTests.SecondClient(host, s);
            Transform camera = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).transform;
            Transform platform = UserManager.instance.GetLocalUser().GetviewingSetupPlatformGO().transform;
            // Sets head and platform poses and a right-controller position, then waits until the
            // other client's single avatar copy shows all three. Polling starts only after the
            // local avatar is ready, and the avatar is fetched again on each call because a
            // reconnect replaces it. If more than one avatar copy exists, SingleOrDefault throws
            // instead of matching.
            bool PosesArrive(Vector3 head, Vector3 at, Vector3 hand)
            {
                camera.localPosition = head;
                platform.localPosition = at;
                Avatar local = null;
                if (!host.Until(() => (local = AvatarManager.instance.GetLocalAvatar()) != null && local.IsReady())) return false;
                local.SetHandTrackingState(Tracking.RIGHT_CONTROLLER);
                local.SetRightControllerPosition(hand);
                return host.Until(() => Theirs<Avatar>(other).SingleOrDefault() is Avatar copy && copy.GetHeadGO() != null && Near(copy.GetHeadGO().transform.localPosition, head)
                    && Near(copy.GetPlatformPosition(), at) && Theirs<AvatarBodyPart>(other).Any(p => p.bodyPartType == AvatarBodyPartType.RIGHT_CONTROLLER && p.gameObject.activeSelf && Near(p.transform.localPosition, hand)));
            }
            Assert.True(PosesArrive(new Vector3(0.2f, 1.6f, 0.1f), new Vector3(3, 0, 0), new Vector3(0.3f, 1.2f, 0.4f)));
            Avatar before = AvatarManager.instance.GetLocalAvatar();

            host.Rooms.DropAllClients(); // both clients reconnect
            // Unity's overloaded == makes a destroyed avatar compare equal to null, so this waits
            // for the old avatar to be torn down by the disconnect.
            Assert.True(host.Until(() => before == null));
            // Uses new poses, so values left over from before the reconnect cannot satisfy the
            // check.
            Assert.True(PosesArrive(new Vector3(-0.2f, 1.5f, 0), new Vector3(0, 0, 2), new Vector3(-0.3f, 1.1f, 0.2f)));
        }

        [Fact]
        public void ADeleteZonesWarningShowsForBothUsersWhileEitherHoldsAnObjectInside()
        {
            using var host = new AppStartHost();
            var s = host.EnterHall();
            NetworkConnection other = SceneSessionTests.SecondClient(host, s);
            // each client's copy of the scene's bin with its warning, linked by name (the other user's elsewhere in this shared physics)
            GameObject Bin(INetworkConnection connection, Vector3 at)
            {
                var bin = new GameObject("Bin");
                bin.transform.position = at;
                bin.AddComponent<BoxCollider>();
                var warning = new GameObject("Warning");
                warning.SetActive(false);
                bin.AddComponent<DeleteZone>().deletionFeedbackObjects.Add(warning);
                Assert.True(host.Until(NetworkObject.AddNetworkObjectComponent<NetworkBehaviourCollection>(bin, NetworkRegistrationMode.Link, PersistenceLevel.Scene, "Bin", connection).IsReady));
                return warning;
            }
            GameObject mine = Bin(null, Vector3.zero), theirs = Bin(other, new Vector3(100, 0, 0));
            var hand = new GameObject("Hand").AddComponent<XRDirectInteractor>();
            // The trash starts 5 units beyond the bin along x, outside it. Enter, exit, enter
            // leaves it held with its guard disarmed.
            BaseInteractable Held(Vector3 from)
            {
                var trash = new GameObject("Trash");
                trash.transform.position = from + new Vector3(5, 0, 0);
                var grab = trash.AddComponent<BaseInteractable>();
                trash.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
                trash.AddComponent<DeleteZoneInteractableExtension>();
                // The condition is never true, so this only advances the bound of 1, letting the
                // new components start before selection.
                host.Until(() => false, 1);
                grab.interactionManager.SelectEnter(hand, grab);
                grab.interactionManager.SelectExit(hand, grab); // the first release disarms its guard
                grab.interactionManager.SelectEnter(hand, grab);
                return grab;
            }
            // Both warnings must reach the same state together.
            bool Warned(bool on) => host.Until(() => mine.activeSelf == on && theirs.activeSelf == on, 300);

            BaseInteractable myTrash = Held(Vector3.zero), theirTrash = Held(new Vector3(100, 0, 0));
            // Moves the other user's held trash 0.2 units from the other bin's centre.
            theirTrash.transform.position = new Vector3(100.2f, 0, 0); // held inside by the other user (not the bin's owner)
            Assert.True(Warned(true));
            myTrash.transform.position = new Vector3(0.2f, 0, 0);
            // Now only the host's trash is inside a bin. After 20 idle rounds both warnings must
            // still be on.
            theirTrash.transform.position = new Vector3(105, 0, 0);
            host.Until(() => false, 20);
            Assert.True(Warned(true)); // still held inside here
            // With nothing held inside either bin, both warnings must turn off.
            myTrash.transform.position = new Vector3(5, 0, 0);
            Assert.True(Warned(false));
        }

        [Fact]
        public void ASceneHoldingALabelAnnotationIsSavedAndLoadsAgainWithItsVisibilityRange()
        {
            // yard: true gives a second scene to switch to. The hall's scene objects are read from
            // the "obj/" path on the backend.
            using var host = new AppStartHost(yard: true, editHall: hall => hall["sceneObjectsUrl"] = "obj/");
            HttpClient http = AppModules.SceneObjectTests.SignedIn(host);
            // Creates the label on the backend before entering, so the hall loads it as a scene
            // object.
            Assert.True(http.PostAsync(host.Backend.BaseUrl + "/scenes/" + AppStartHost.HallId + "/obj/create/scene/",
                new StringContent("{\"type\":\"UILabelAnnotation\",\"uid\":\"Label-1\"}", Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
            host.EnterHall();
            UILabelAnnotation Label() => SceneObjectManager.instance.GetComponentInChildren<UILabelAnnotation>();
            Assert.True(host.Until(() => Label() != null));
            UILabelAnnotation label = Label();
            label.SetVisibilityRange(new Range<float>(2, 8));
            // Raises the save event by hand and waits until the stored objects include the
            // visibility range.
            NetworkObject.saveObjectEvent.Invoke(label);
            Assert.True(host.Until(() => http.GetStringAsync(host.Backend.BaseUrl + "/scenes/" + AppStartHost.HallId + "/obj/").Result.Contains("visibilityRange"), 300));

            // to the other scene and back: the hall's objects load again from the backend
            SceneManager.instance.SetActiveSceneID(AppStartHost.YardId);
            // Waits until the yard is loaded and active and the hall's label has gone.
            Assert.True(host.Until(() => host.SceneLoaded() && SceneManager.instance.GetActiveSceneID() == AppStartHost.YardId && Label() == null));
            SceneManager.instance.SetActiveSceneID(AppStartHost.HallId);
            Assert.True(host.Until(() => Label() != null));
            // The reloaded label must carry the range 2 to 8 that was saved on the backend.
            Assert.Equal((2f, 8f), (Label().GetVisibilityRange().min, Label().GetVisibilityRange().max));
        }
    }
}
