/*
 * Tests the IL600 panel in two ways. The first wires a 3D keyboard of axis and +/- keys to an
 * IL600Control. It then exports a rig with three TranslationControl axes to a temporary JSON file
 * and imports it through the behaviour importer, so the axes exist only after the panel has
 * started. A poke sphere held on the keys then selects an axis and moves it in 0.02 steps with an
 * upper limit of 0.05. The second starts the app, places an IL600 object with named parts and
 * checks what the local-scene initializer adds once the hall session loads.
 */
using System;
using System.IO;
using IxsaRa.Behavior;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using TelneMex;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The IL600 3-axis panel: 3D axis and +/- buttons on a keyboard with its click sound, driving the machine's imported axes.</summary>
    [Collection("Engine")]
    public class Il600PanelTests : IDisposable
    {
        public Il600PanelTests() { Player.Reset(); Fixture.ClearFixtures(); Offline.Connection(); }
        public void Dispose() { Player.Reset(); Fixture.ClearFixtures(); }

        /// <summary>
        /// Advances the player n steps of 0.02 s each.
        /// </summary>
        static void Frames(int n) { for (int i = 0; i < n; i++) Player.Step(0.02f); }

        [Fact]
        public void HoldingPlusMovesTheSelectedNetworkedAxisUpToItsLimitAndMinusBack()
        {
            var behaviours = SceneFields.InactiveRoot("BehaviorManager");
            var importer = behaviours.AddComponent<BehaviorObjectImporter>();
            behaviours.AddComponent<BehaviorManager>();
            behaviours.SetActive(true);
            var keyboard = SceneFields.InactiveRoot("IL600Keyboard");
            var click = keyboard.AddComponent<AudioSource>();
            // The audio handler is registered locally under the keyboard's name; the AudioSource
            // above is the click the first test expects to hear.
            Offline.Local(keyboard.AddComponent<KeyBoardButtonsAudioHandler>(), "IL600Keyboard");
            // Each key is a cube placed along x, 2 apart, under the keyboard, with a visualizer
            // whose material colour shows whether it is selected.
            Button3dInteraction Key(string name, float x, bool axisKey = true)
            {
                var key = GameObject.CreatePrimitive(PrimitiveType.Cube);
                key.name = name;
                key.transform.SetParent(keyboard.transform, false);
                key.transform.localPosition = new Vector3(x, 0, 0);
                key.AddComponent<ButtonVisualizer>();
                return key.AddComponent<Button3dInteraction>().With("isToggle", axisKey); // an axis key stays selected
            }
            var (bx, by, bz, plus, minus) = (Key("X", 0), Key("Y", 2), Key("Z", 4), Key("Plus", 6, false), Key("Minus", 8, false));
            var panel = SceneFields.InactiveRoot("IL600Control");
            // The panel is given its axes by object name rather than by reference, together with a
            // step speed of 0.02.
            Offline.Local(panel.AddComponent<IL600Control>(), "IL600Control").With("objNameXAxis", "X_Schlitten").With("objNameYAxis", "Y_Schlitten").With("objNameZAxis", "Z_Achse")
                .With("xAxisButton", bx).With("yAxisButton", by).With("zAxisButton", bz).With("plusButton", plus).With("minusButton", minus).With("speed", 0.02f);
            keyboard.SetActive(true);
            panel.SetActive(true);
            Frames(2);

            // the machine's axes arrive later, from the scene's behaviour file
            var rig = SceneFields.InactiveRoot("IL600_Behavior");
            // Each axis gets a translation control whose upper limit is 0.05.
            foreach (var axis in new[] { "X_Schlitten", "Y_Schlitten", "Z_Achse" }) rig.Child(axis).AddComponent<TranslationControl>().With("maxLimit", 0.05f);
            rig.SetActive(true);
            // A unique temp file name keeps repeated runs apart; the file is deleted right after
            // the import.
            string path = Path.Combine(Path.GetTempPath(), "il600-" + Guid.NewGuid() + ".json");
            new GameObject("Exporter").AddComponent<BehaviorObjectExporter>().With("exportPath", path).With("objectToExport", rig).Call("ExportToFile");
            // The source rig is destroyed before the import, so the only axes found afterwards are
            // the imported copies.
            UnityEngine.Object.DestroyImmediate(rig);
            importer.GenerateSerizalizedBehaviorFromJson(File.ReadAllText(path));
            File.Delete(path);
            // The imported rig lands under the first behaviour object and keeps its name there.
            var loaded = BehaviorManager.instance.GetBehaviorObjects()[0].transform.Find("IL600_Behavior");
            var (x, y) = (loaded.Find("X_Schlitten").GetComponent<TranslationControl>(), loaded.Find("Y_Schlitten").GetComponent<TranslationControl>());

            var finger = GameObject.CreatePrimitive(PrimitiveType.Sphere); // the hand's poke tip
            finger.transform.localScale = Vector3.one * 0.1f;
            // Hold puts the finger on a key for the given frames, then lifts it 5 units up for one
            // frame so the key sees a release.
            void Hold(Button3dInteraction key, int frames) { finger.transform.position = key.transform.position; Frames(frames); finger.transform.position = new Vector3(0, 5, 0); Frames(1); }
            Hold(plus, 3); // no axis selected yet: nothing moves
            Assert.Equal(0f, x.GetValue());
            Hold(bx, 1);
            Assert.True(click.isPlaying);
            Assert.Equal(Color.white, bx.GetComponent<MeshRenderer>().material.color);
            Hold(plus, 10); // enters, then +0.02 per held step; the step past 0.05 is dropped
            // Two steps of 0.02 reach 0.04; a third would make 0.06, past the 0.05 limit, so it is
            // dropped.
            Assert.Equal(0.04f, x.GetValue(), 5);
            Assert.Equal(0.04f, x.transform.localPosition.x, 5);
            Hold(minus, 2);
            // Two frames on minus are entry plus one step, taking x from 0.04 back to 0.02.
            Assert.Equal(new Vector3(0.02f, 0, 0), panel.GetComponent<IL600Control>().GetAbsluteAxisPos());

            Hold(by, 1); // y takes over: the x key shows unselected again
            Assert.Equal(Color.gray, bx.GetComponent<MeshRenderer>().material.color);
            Hold(plus, 2);
            // Only y moves now: two frames on plus take it from 0 to 0.02, while x keeps its 0.02.
            Assert.Equal((0.02f, 0.02f), (x.GetValue(), y.GetValue()));
        }
        [Fact]
        public void OnceTheSceneIsInTheLocalSceneGetsItsPortalCameraBlueFocusLightAndNozzleTip()
        {
            // The full app host is used so that entering the hall session sets up the local scene.
            using var host = new AppStartHost();
            host.Build();
            Assert.True(host.Until(host.InLobby));
            var machine = SceneFields.InactiveRoot("IL600");
            GameObject Part(string name)
            {
                var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
                part.name = name;
                part.transform.SetParent(machine.transform, false);
                return part;
            }
            // The initializer finds the machine's parts by these names.
            var (camera, tip, nozzle, nozzleTip) = (Part("Camera_separated"), Part("CameraTip"), Part("KSS_Duese"), Part("LubricantNozzleTip"));
            machine.AddComponent<FixtureLocalSceneManager>();
            machine.AddComponent<IL600LocalComponentInitializer>();
            // The machine is activated before the session starts, so its components are in place
            // when the hall scene loads.
            machine.SetActive(true);

            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));
            var portalCamera = PortalLoaderManager.instance.loader.GetPortalObject("SmallCamera").GetCameraGameObject();
            Assert.Same(camera.transform, portalCamera.transform.parent);
            // The portal camera gets a narrow 8-degree field of view and renders to neither eye.
            Assert.Equal((8f, StereoTargetEyeMask.None), (portalCamera.GetComponent<Camera>().fieldOfView, portalCamera.GetComponent<Camera>().stereoTargetEye));
            var focus = tip.transform.Find("BlueFocusLight").GetComponent<Light>();
            Assert.Equal((LightType.Spot, Color.blue, 7f), (focus.type, focus.color, focus.spotAngle));
            Assert.Same(nozzle.transform, nozzleTip.transform.parent);
            Assert.Equal(new Vector3(0.39734f, 0.8513f, -0.6295f), nozzleTip.transform.localPosition);
        }
    }
}
