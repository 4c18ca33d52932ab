/*
 * Opens the performance tool prefab and runs twenty frames of at least 25 ms each. Its
 * frames-per-second and longest-frame labels must then show plausible integers, and closing it
 * must destroy the prefab.
 */
using IxsaRa.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class PerformanceToolTests
    {
        [Fact]
        public void ToolShowsFramesPerSecondAndTheLongestFrameOfTheGraphWindowAndCloses()
        {
            Player.Reset();
            var root = Object.Instantiate(Resources.Load<GameObject>("PerformanceTool")); // a 300 px graph (3 s window) and two texts
            var tool = root.GetComponent<PerformanceTool>();
            TMP_Text fps = root.transform.Find("Fps").GetComponent<TMP_Text>(), maxFrame = root.transform.Find("MaxFrameTime").GetComponent<TMP_Text>();
            // The real sleep makes each wall-clock frame last 25 ms or more, so the longest frame
            // reads at least 25.
            for (int i = 0; i < 20; i++) { System.Threading.Thread.Sleep(25); Player.Step(0.025f); } // frames of 25 ms or more
            Assert.True(int.Parse(fps.text) > 0);
            Assert.InRange(int.Parse(maxFrame.text), 25, 1000);

            // The close takes effect by the next step, after which Unity's overloaded == reports
            // the destroyed root as null.
            tool.CloseTool();
            Player.Step(0.025f);
            Assert.True(root == null);
            Player.Reset();
        }
    }
}
