/*
 * Checks the helper components that run next to imported behaviour objects and scene content in
 * the running app. The tests cover drag handles created on imported parts, a box that stretches
 * after a dragged piston, and fixture naming with picking registration in a local scene. They also
 * cover a siren driven by a trigger volume, docking sounds, a Bezier hose, a pit hidden in
 * passthrough, child hiding, and a light that turns with the head. Most tests start an app host,
 * build objects inactive, set private fields with With, and activate them. They then step frames
 * and assert the resulting state.
 */
using System.IO;
using System.Linq;
using IxsaRa.Behavior;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using IxsaRa.Tests.UI;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Behaviour objects imported into the running app and the small scene helpers placed next to them.</summary>
    [Collection("Engine")]
    public class SceneHelperTests : UiScene
    {
        /// <summary>
        /// Exports a press to the content folder, destroys it, then imports it back through the
        /// behaviour manager from the backend URL.
        /// </summary>
        [Fact]
        public void ImportedBehaviourObjectsGetHandlesOnTheirDraggablePartsAndADynamicBoxStretchesAlong()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            // a press exported from the editor to the content folder: a frame and a draggable piston
            var press = SceneFields.InactiveRoot("Press");
            press.Child("Frame");
            press.Child("Piston_draggable", new Vector3(0, 1, 0));
            Directory.CreateDirectory(Path.Combine(host.Dir, "data", "content"));
            var exporter = new GameObject("Exporter").AddComponent<BehaviorObjectExporter>()
                .With("exportPath", Path.Combine(host.Dir, "data", "content", "press.json")).With("objectToExport", press);
            press.SetActive(true);
            exporter.Call("ExportToFile");
            // The source press is destroyed so that the only "Piston_draggable" left in the scene
            // is the imported one.
            Object.DestroyImmediate(press);
            // the hall's cylinder box, following the piston in y
            var box = SceneFields.InactiveRoot("Cylinder");
            box.transform.localScale = Vector3.one;
            // The box tracks the object named "Piston_draggable" and stretches along world up.
            box.AddComponent<DynamicBox>().With("refObjName", "Piston_draggable").With("scaleDir", Vector3.up);
            box.SetActive(true);

            BehaviorManager.instance.ImportFromUrl(host.Backend.BaseUrl + "/content/press.json");
            // Import is asynchronous, so the test waits until exactly one behaviour object is
            // listed.
            Assert.True(host.Until(() => BehaviorManager.instance.GetBehaviorObjects().Count == 1));
            var loaded = BehaviorManager.instance.GetBehaviorObjects()[0];
            var piston = loaded.GetComponentInChildren<DragHandle>(true).gameObject;
            Assert.Equal("Piston_draggable", piston.name);
            Assert.NotNull(piston.GetComponent<IxsaRaRayInteractable>());
            Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, piston.GetComponent<MeshRenderer>().shadowCastingMode); // a sphere to grab it by
            Assert.Single(loaded.GetComponentsInChildren<DragHandle>(true));

            Frames(1);
            // After one frame, the box has moved under the piston's parent, so both share local
            // coordinates.
            Assert.Same(piston.transform.parent, box.transform.parent);
            piston.transform.localPosition = new Vector3(0, 1.4f, 0); // dragged up by 0.4
            Frames(1);
            // Worked numbers: the piston rises 0.4 (from 1 to 1.4). The box's y becomes 0.2, half
            // the rise, and its y scale grows by the full rise, from 1 to 1.4.
            Assert.Equal(0.2f, box.transform.localPosition.y, 4);
            Assert.Equal(new Vector3(1, 1.4f, 1), box.transform.localScale);
        }

        /// <summary>
        /// The pump is registered for picking only after the session's scene has loaded, never at
        /// activation in the lobby.
        /// </summary>
        [Fact]
        public void ALocalSceneNamesItsPartsAsFixturesRegistersThemForPickingOnceLoadedAndMakesOneDraggable()
        {
            using var host = new AppStartHost();
            host.Build();
            Assert.True(host.Until(host.InLobby));
            var workshop = SceneFields.InactiveRoot("Workshop");
            var pump = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pump.name = "Pump";
            pump.transform.SetParent(workshop.transform);
            var valve = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            valve.name = "Valve";
            valve.transform.SetParent(pump.transform);
            // Fixture naming covers the whole hierarchy under the root; the pump and the valve
            // carry the other two helpers.
            workshop.AddComponent<FixtureLocalSceneManager>();
            pump.AddComponent<CameraRaycastRegisterer>();
            valve.AddComponent<CreateDragHandle>().With("namePostfix", "_DH");
            workshop.SetActive(true);
            var lookup = global::IxsaRa.CameraRaycast.LookupTable.Instance;
            // An ID of 0 from the lookup table means the object is not registered yet.
            Assert.Equal(0, lookup.GetGameObjectID(pump));

            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));
            Frames(1);
            // Both the direct child and the nested valve get a Fixture named after their own
            // GameObject.
            Assert.Equal(new[] { "Pump", "Valve" }, new[] { pump, valve }.Select(g => g.GetComponent<global::TelneMex.Fixture>().name));
            Assert.NotEqual(0, lookup.GetGameObjectID(pump)); // registered once the scene is in
            // The handle's network name is the object name plus namePostfix: "Valve" + "_DH".
            Assert.Equal("Valve_DH", valve.GetComponent<DragHandle>().networkName);
            Assert.NotNull(valve.GetComponent<IxsaRaRayInteractable>());
            // The valve also gets a picking ID, although only the pump carries a
            // CameraRaycastRegisterer.
            Assert.NotEqual(0, lookup.GetGameObjectID(valve));
        }

        /// <summary>
        /// The siren follows whether a collider is inside the linked event volume: it plays on
        /// entry and stops on exit.
        /// </summary>
        [Fact]
        public void TheDangerZoneSoundsWhileSomeoneIsInsideIt()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var zone = GameObject.CreatePrimitive(PrimitiveType.Cube);
            zone.name = "DangerZone";
            // Deactivated at once, so the collider, volume and sound components are all set up
            // before the object starts.
            zone.SetActive(false);
            zone.GetComponent<BoxCollider>().isTrigger = true;
            zone.transform.localScale = new Vector3(2, 2, 2);
            var volume = zone.AddComponent<EventVolume>();
            volume.registrationMode = global::TelneMex.NetworkRegistrationMode.Link;
            volume.networkName = "DangerZone";
            var siren = zone.AddComponent<AudioSource>();
            zone.AddComponent<DangerousAreaSoundTrigger>();
            zone.SetActive(true);
            // The volume must be ready on the network before any presence inside it is reported.
            Assert.True(host.Until(volume.IsReady));
            var worker = new GameObject("Worker");
            worker.transform.position = new Vector3(5, 0, 0);
            // The cube is scaled to 2, so it spans -1 to 1 on x; a worker at x=5 with radius 0.2
            // is well outside it.
            worker.AddComponent<SphereCollider>().radius = 0.2f;
            Frames(1);
            Assert.False(siren.isPlaying);

            // At x=0.5 the worker is inside the cube; the siren gets 50 steps to start, and later
            // 50 steps to stop once the worker leaves.
            worker.transform.position = new Vector3(0.5f, 0, 0);
            Assert.True(host.Until(() => siren.isPlaying, 50));
            worker.transform.position = new Vector3(5, 0, 0);
            Assert.True(host.Until(() => !siren.isPlaying, 50));
        }

        /// <summary>
        /// Docking is driven by the hall's dragging settings: Box1 may dock at target pose 1
        /// ("Slot1" at x=1, y=1.6, z=5) within 0.3 m and 45 degrees.
        /// </summary>
        [Fact]
        public void DockingAndUndockingAHandleSoundsItsClips()
        {
            using var rig = new Tools.ToolRig(hall => hall["draggingSettings"] = System.Text.Json.Nodes.JsonNode.Parse(
                "{\"draggableObjects\":[{\"objectId\":\"Box1\",\"maxTransDelta\":0.3,\"maxRotDelta\":45,\"targetPoseIDs\":[1]}]," +
                "\"targetPoses\":[{\"id\":1,\"name\":\"Slot1\",\"pos\":{\"x\":1,\"y\":1.6,\"z\":5},\"rot\":{\"x\":0,\"y\":0,\"z\":0},\"scale\":{\"x\":1,\"y\":1,\"z\":1}}]}"));
            var handler = DockingAudioHandler.instance; // the scene's docking speaker, with its clips
            var source = handler.GetComponent<AudioSource>();
            // The clips are loaded from Resources and set on the scene's handler, so the
            // assertions can compare against these exact instances.
            AudioClip click = Resources.Load<AudioClip>("Audio/attach"), clack = Resources.Load<AudioClip>("Audio/detach");
            handler.With("attachedClip", click).With("deattachedClip", clack);
            var box = new GameObject("Box1");
            box.transform.position = new Vector3(-1, 1.6f, 5);
            box.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            box.AddComponent<global::TelneMex.Fixture>();
            // The loader's onAllLoaded event is raised with the box, so the dragging settings pick
            // up Box1 by name and give it a DragHandle.
            NexusLoaderManager.instance.loader.onAllLoaded.Invoke(new System.Collections.Generic.List<GameObject> { box });
            Assert.True(rig.Host.Until(() => box.GetComponent<DragHandle>() != null, 200));
            rig.Step(10);

            // Worked numbers: x=0.9 is 0.1 from the slot at x=1, inside maxTransDelta 0.3, so the
            // box docks and the attach clip plays.
            rig.Drag(box.transform.position, new Vector3(0.9f, 1.6f, 5), frames: 5);
            Assert.True(rig.Host.Until(() => source.clip == click && source.isPlaying, 100));
            // Stopping first means the next isPlaying check can only pass from a new playback.
            source.Stop();
            // Dragged back to x=-1, the box is 2 m from the slot, past the 0.3 limit, so it
            // undocks and the detach clip plays.
            rig.Drag(box.transform.position, new Vector3(-1, 1.6f, 5), frames: 5);
            Assert.True(rig.Host.Until(() => source.clip == clack && source.isPlaying, 100));
        }

        [Fact]
        public void AHoseBetweenTwoPointsBowsAlongItsEndTangentsAndFollowsThem()
        {
            Transform start = new GameObject("Pump").transform, end = new GameObject("Nozzle").transform;
            end.position = new Vector3(2, 0, 0);
            var hose = new GameObject("Hose");
            hose.SetActive(false);
            var curve = hose.AddComponent<BezierInterpolation>();
            (curve.startPoint, curve.endPoint, curve.tangentStart, curve.tangentEnd, curve.sphereNumbers) = (start, end, Vector3.up, Vector3.up, 3);
            hose.SetActive(true);
            Frames(1);
            Transform beads = curve.sphereParent.transform;
            Assert.Equal(3, beads.childCount);
            // Trace: start (0,0,0), end (2,0,0), handles (0,1,0) and (2,1,0); the cubic at t=0.5
            // is (P0+3P1+3P2+P3)/8 = (1, 0.75, 0).
            Assert.Equal(new Vector3(1, 0.75f, 0), beads.GetChild(1).position); // handles of half the span, straight up

            end.position = new Vector3(4, 0, 0);
            Frames(1);
            // With the end at x=4 the span is 4 and the handles are 2 long: (0+0+12+4)/8 = 2 on x
            // and (3·2+3·2)/8 = 1.5 on y.
            Assert.Equal(new Vector3(2, 1.5f, 0), beads.GetChild(1).position);
            Assert.Equal(end.position, beads.GetChild(2).position);
        }

        [Fact]
        public void ThePitHidesWhileTheHeadsetShowsTheRealRoom()
        {
            using var host = new AppStartHost();
            host.EnterHall(IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.QUEST, IxsaRa.ViewingSetupModule.NavigationSetupType.Type.HMD_CONTROLLERS); // a headset start
            var pit = SceneFields.InactiveRoot("Pit");
            GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(pit.transform);
            pit.AddComponent<HidePitObj>();
            pit.SetActive(true);
            Frames(1);
            var wall = pit.GetComponentInChildren<Renderer>();
            Assert.True(wall.enabled);

            // The renderer flips in the same call, with no frame in between, and switching
            // passthrough off shows it again.
            LightingAndVisualizationManager.instance.EnablePassthroughMode(true);
            Assert.False(wall.enabled);
            LightingAndVisualizationManager.instance.EnablePassthroughMode(false);
            Assert.True(wall.enabled);
        }

        /// <summary>
        /// ToggleHide(name) returns whether that child is hidden afterwards and false for an
        /// unknown name; ToggleHide() with no name hides or shows every child and returns whether
        /// all are hidden.
        /// </summary>
        [Fact]
        public void HideChildrenHidesAllOrSingleChildrenAndShowingAllForgetsTheSingleOnes()
        {
            var group = new GameObject("Layers");
            var hide = group.AddComponent<HideChildren>();
            GameObject pipes = new GameObject("Pipes"), tanks = new GameObject("Tanks");
            pipes.transform.SetParent(group.transform);
            tanks.transform.SetParent(group.transform);
            Frames(1);

            Assert.True(hide.ToggleHide("Pipes"));
            Assert.False(pipes.activeSelf);
            Assert.False(hide.ToggleHide("Nothing"));
            Assert.True(hide.ToggleHide()); // all hidden
            Assert.True(hide.ToggleHide("Tanks")); // ignored while all are hidden
            Assert.False(tanks.activeSelf);
            Assert.False(hide.ToggleHide()); // all shown again
            Assert.True(pipes.activeSelf && tanks.activeSelf);
            Assert.True(hide.ToggleHide("Pipes")); // hidden anew, not shown: it was forgotten
        }

        [Fact]
        public void TheSceneLightTurnsWithTheLocalUsersHeadAndItsSwitchIsShared()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var go = new GameObject("Sun");
            go.SetActive(false);
            go.transform.eulerAngles = new Vector3(50, 0, 0);
            var sun = go.AddComponent<DynamicDirectionalLight>();
            sun.lightToControl = go.AddComponent<Light>();
            sun.registrationMode = global::TelneMex.NetworkRegistrationMode.Link;
            sun.networkName = "Sun";
            go.SetActive(true);
            Assert.True(host.Until(sun.IsReady));
            var head = AvatarManager.instance.GetLocalAvatar().GetHeadGO().transform;
            head.rotation = Quaternion.Euler(0, 100, 0);
            Frames(1);
            // With the head turned to yaw 100, the light ends at yaw 70 and keeps its pitch of 50.
            Assert.Equal(70f, go.transform.eulerAngles.y, 3);
            Assert.Equal(50f, go.transform.eulerAngles.x, 3);

            // Ownership is taken before the shared "on" property is written; writing "false"
            // disables the Light immediately.
            sun.TakeOwnership();
            sun.SetPropertyValueFromString("on", "false"); // the light switch of the scene
            Assert.False(sun.lightToControl.enabled);
        }
    }
}
