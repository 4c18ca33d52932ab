using IxsaRa.Example;
using IxsaRa.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.App11
{
    [Collection("Engine")]
    public class PerformanceToolTests
    {
        [Fact]
        public void ToolShowsFramesPerSecondAndTheLongestFrameOfTheGraphWindowAndCloses()
        {
            Player.Reset();
            // the performance tool as its prefab holds it: a 300 px graph (3 s window) and two texts
            var root = new GameObject("PerformanceTool");
            root.SetActive(false);
            var graphGO = new GameObject("Graph", typeof(RectTransform));
            graphGO.transform.SetParent(root.transform, false);
            ((RectTransform)graphGO.transform).sizeDelta = new Vector2(300, 100);
            var graph = graphGO.AddComponent<PerformanceGraph>();
            var tool = root.AddComponent<PerformanceTool>();
            var fps = new GameObject("Fps").AddComponent<TextMeshProUGUI>();
            var maxFrame = new GameObject("MaxFrameTime").AddComponent<TextMeshProUGUI>();
            StartScene.Set(tool, "fpsCounter", fps);
            StartScene.Set(tool, "maxFrameTimeText", maxFrame);
            StartScene.Set(tool, "graph", graph);
            root.SetActive(true);

            for (int i = 0; i < 20; i++) { System.Threading.Thread.Sleep(25); Player.Step(0.025f); } // frames of 25 ms or more
            Assert.True(int.Parse(fps.text) > 0);
            Assert.InRange(int.Parse(maxFrame.text), 25, 1000);

            tool.CloseTool();
            Player.Step(0.025f);
            Assert.True(root == null);
            Player.Reset();
        }
    }
}
