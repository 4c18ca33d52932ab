using System.Linq;
using IxsaRa.Core;
using IxsaRa.Tests.Tools;
using IxsaRa.UI;
using IxsaRa.ViewingSetupModule;
using TelneMex;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppStart
{
    /// <summary>What the program creates in the room reaches a second user's client (issue 20).</summary>
    [Collection("Engine")]
    public class SharedWithOtherUsersTests
    {
        static T[] Theirs<T>(NetworkConnection other) where T : Component => other.GetComponentsInChildren<T>(true);

        static bool Near(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 0.01f;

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
            Vector3 a = cam + fwd * 5f - right * 0.75f, b = cam + fwd * 5f + right * 0.75f;
            rig.Drag(a, b);
            var mine = Object.FindObjectsOfType<NetworkLineRenderer>(true).Single(l => l.name.EndsWith("_MeasurementPolyline")).GetControlPoints();

            Assert.True(rig.Host.Until(() => Theirs<NetworkLineRenderer>(other).Any(l => l.gameObject.activeSelf && l.GetControlPoints().SequenceEqual(mine)), 300));
            Assert.True(rig.Host.Until(() => Theirs<NetworkGeometryPrimitive>(other).Count(s => mine.Any(p => Near(s.transform.position, p))) == 2, 300));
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
            rig.Drag(cam + fwd * 5f - right, cam + fwd * 5f + right);

            var mine = Object.FindObjectsOfType<NetworkLineRenderer>(true).Single(l => l.name.EndsWith("_Scribble")).GetControlPoints();
            Assert.True(mine.Count > 2);
            Assert.True(rig.Host.Until(() => Theirs<NetworkLineRenderer>(other).Any(l => l.GetControlPoints().SequenceEqual(mine)), 300));
        }

        [Fact]
        public void TheFlashlightLightsOnTheOtherUsersClient()
        {
            using var rig = new ToolRig();
            NetworkConnection other = SceneSessionTests.SecondClient(rig.Host, rig.Host.Scene);
            var tool = rig.Select<FlashlightTool>();
            rig.Action("MouseButtonLeft").Press(); rig.Step(2); rig.Action("MouseButtonLeft").Release(); rig.Step();

            Assert.True(rig.Host.Until(() => Theirs<Light>(other).Any(l => l.enabled && l.color == tool.color), 300));
        }

        [Fact]
        public void TheTeleportTargetAndPosePreviewShowOnTheOtherUsersClient()
        {
            using var rig = new ToolRig();
            NetworkConnection other = SceneSessionTests.SecondClient(rig.Host, rig.Host.Scene);
            rig.Camera.transform.localRotation = Quaternion.Euler(30, 0, 0);
            rig.Action("MouseScreenSpacePos").SetValue(new Vector2(Screen.width / 2f, Screen.height / 2f));
            rig.Action("TeleportKey").Press();
            rig.Step(40); // held: the target is being placed

            Assert.True(rig.Host.Until(() => Theirs<NetworkGeometryPrefab>(other).Any(p => p.GetEnableFlag() && p.transform.childCount > 0), 300));
            Assert.True(rig.Host.Until(() => Theirs<NetworkLineRenderer>(other).Any(l => l.gameObject.activeSelf && l.GetControlPoints().Count > 0), 300));
            rig.Action("TeleportKey").Release();
            Assert.True(rig.Host.Until(() => !Theirs<NetworkGeometryPrefab>(other).Any(p => p.GetEnableFlag()), 300));
        }

        [Fact]
        public void TheSettingsAndSceneSelectionMenusOpenOnTheOtherUsersClient()
        {
            using var rig = new ToolRig(yard: true);
            NetworkConnection other = SceneSessionTests.SecondClient(rig.Host, rig.Host.Scene);
            rig.Select<SettingsTool>();
            Assert.True(rig.Host.Until(() => Theirs<UIBoard>(other).Any(b => b.GetText() == "Settings\nby <tester>"), 300));
            rig.Select<RayPointerTool>(); // closes it
            rig.Step(2);
            rig.Select<SceneSelectionTool>();
            Assert.True(rig.Host.Until(() => Theirs<SceneListView>(other).Any(l => l.GetEntries().Count == 2), 300));
        }
    }
}


