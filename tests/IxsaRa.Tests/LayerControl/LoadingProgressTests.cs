/*
 * Wires a main camera, the loading screen with the project's LoadingPanel prefab, the content
 * layer controller and the progress accumulator, then checks the chain from registered processes
 * to the panel. Each process carries a weight, and TotalProgress is the weighted mean of their
 * progress. The first registration spawns LoadingPanel (Runtime) and swaps the camera's layers.
 * The panel closes only after a delay once every process is complete.
 */
using System;
using LayerControl;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.LayerControl
{
    /// <summary>Loading progress (016): accumulator -> loading screen -> panel, as the scene wires them.</summary>
    [Collection("Engine")]
    public class LoadingProgressTests : IDisposable
    {
        readonly LoadingProgressAccumulator accumulator;
        readonly Camera camera;

        public LoadingProgressTests()
        {
            Player.Reset();
            camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            // At first only layer 0 is visible, so the layer changes made by opening and closing
            // the panel show up as exact masks.
            camera.cullingMask = 1;
            var screen = new GameObject("LoadingScreen").AddComponent<LoadingScreenController>();
            screen.SetLoadingPrefab(Resources.Load<GameObject>("LoadingPanel")); // the project's panel, as the start scene hands it on
            new GameObject("Content").AddComponent<ContentLayerController>();
            accumulator = new GameObject("Loading").AddComponent<LoadingProgressAccumulator>();
        }

        public void Dispose() => Player.Reset();

        /// <summary>
        /// Reads the TMP text of a named child of the runtime panel, and throws if the panel is
        /// gone.
        /// </summary>
        static string Text(string name) => GameObject.Find("LoadingPanel (Runtime)").transform.Find(name).GetComponent<TMP_Text>().text;

        [Fact]
        public void WeightedProcessesDriveThePanelAndItClosesAfterTheDelay()
        {
            camera.transform.position = new Vector3(0, 1.7f, 0);
            int scene = accumulator.RegisterProcess("Scene", 3f);
            var panelGo = GameObject.Find("LoadingPanel (Runtime)");
            Assert.NotNull(panelGo);
            // With the camera at eye height 1.7, the panel opens 2 units ahead along +Z at the
            // same height.
            Assert.Equal(new Vector3(0, 1.7f, 2f), panelGo.transform.position);
            Assert.Equal(1 << 30, camera.cullingMask); // content hidden, loading layer added

            int textures = accumulator.RegisterProcess("Textures", 1f);
            accumulator.UpdateProgress(scene, 0.5f);
            Player.Step(0.1f);
            accumulator.CompleteProcess(textures);
            // (0.5 * 3 + 1) / 4 = 0.625; the 15 Hz limit lets this update through after the step.
            Assert.Equal(0.625f, accumulator.TotalProgress, 3);
            // The progress of 0.625 is shown rounded as 63%.
            Assert.Equal("63%", Text("Percent"));
            Assert.Equal(0.625f, panelGo.GetComponentInChildren<Slider>().value, 3);
            // Textures is complete, so the step label names Scene, the process still running.
            Assert.Equal("Scene", Text("Step"));

            accumulator.CompleteProcess(scene);
            // Completing the last process starts the close delay instead of ending loading at
            // once.
            Assert.True(accumulator.IsLoading);
            Player.Step(0.1f);
            Assert.NotNull(GameObject.Find("LoadingPanel (Runtime)"));
            Player.Step(0.15f);
            Player.Step(0.01f);
            // The panel is still open 0.1 s after completion and gone after 0.26 s, so the delay
            // falls between the two.
            Assert.Null(GameObject.Find("LoadingPanel (Runtime)"));
            Assert.False(accumulator.IsLoading);
            // Layer 0 comes back, while the loading layer's bit stays set.
            Assert.Equal(1 | 1 << 30, camera.cullingMask);
        }

        [Fact]
        public void ExpectedWeightKeepsProgressBelowOneAndANewProcessCancelsTheClose()
        {
            int a = accumulator.RegisterProcess("A", 1f);
            accumulator.SetExpectedWeight(3f);
            Player.Step(0.1f);
            accumulator.UpdateProgress(a, 1f);
            // A's full progress counts against a total weight of 1 + 3 here, giving 1 / 4 = 0.25.
            Assert.Equal(0.25f, accumulator.TotalProgress, 3);
            Player.Step(0.1f);
            accumulator.CompleteProcess(a);
            // B is registered inside the close delay, and this keeps the panel open.
            int b = accumulator.RegisterProcess("B", 1f);
            Player.Step(0.3f);
            Player.Step(0.1f);
            // The panel stays open; the new batch continues after A's residue, (1 + 0) / 2.
            Assert.NotNull(GameObject.Find("LoadingPanel (Runtime)"));
            Assert.Equal(0.5f, accumulator.TotalProgress, 3);
            Assert.True(accumulator.IsLoading);
        }
    }
}
