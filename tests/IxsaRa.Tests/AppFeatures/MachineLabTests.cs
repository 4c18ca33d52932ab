/*
 * Builds small gear, robot-path, control-light, circle-fitting and capacitor scenes from bare
 * GameObjects and checks what their components compute after simulated frames. Each scene stays
 * inactive while the Set helper writes private fields and the Widget helper adds the UI children a
 * component needs; it is activated only afterwards, so the components wake fully wired. Frames
 * advances the engine by a count of steps of a given length, so each expected angle, pose and
 * colour follows from elapsed time. Only the robot test enters a room through AppStartHost;
 * networked list and logic components are taken offline.
 */
using System.Collections.Generic;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using TelneMex;
using IxsaRa.UI;
using TMPro;
using UnityEngine.UI;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Machine and lab simulations (Velbevo vario drive, ...), placed as their scenes hold them.</summary>
    [Collection("Engine")]
    public class MachineLabTests : UiScene
    {
        /// <summary>
        /// Creates the gear inactive so its teeth and forward axis are written before the component
        /// wakes; the forward axis makes it turn about local z, which is the angle the gear test
        /// reads back.
        /// </summary>
        internal static Gear NewGear(string name, int teeth)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var gear = go.AddComponent<Gear>();
            Set(gear, "teeth", teeth);
            Set(gear, "axisDir", Vector3.forward);
            return gear;
        }

        [Fact]
        public void MotorDrivesTheGearTrainByTeethRatioWithAlternatingDirection()
        {
            var pinion = NewGear("Pinion", 20);
            var wheel = NewGear("Wheel", 40);
            var idler = NewGear("Idler", 0); // no teeth and no radius: the chain stops here
            // Each GearConnection sits on its driving gear and lists the gears it meshes with, so
            // the pinion drives the wheel and the wheel drives the idler.
            var mesh = pinion.gameObject.AddComponent<GearConnection>();
            Set(mesh, "drivingGear", pinion);
            Set(mesh, "drivenGears", new List<Gear> { wheel });
            var mesh2 = wheel.gameObject.AddComponent<GearConnection>();
            Set(mesh2, "drivingGear", wheel);
            Set(mesh2, "drivenGears", new List<Gear> { idler });
            var motor = new GameObject("Motor").AddComponent<DriverMotor>();
            motor.gear = pinion;
            // The gears are activated only after the meshes and the motor are wired, and one frame
            // passes before the motor is given a speed.
            foreach (var g in new[] { pinion, wheel, idler }) g.gameObject.SetActive(true);
            Frames(1);

            motor.SetRPM(60); // one turn per second
            // 25 steps of 0.01 s make 0.25 s. The pinion at 60 rpm (360 degrees a second) turns 90
            // degrees. The wheel runs at 20/40 = 0.5 of that speed, reversed, so it reads -30 rpm
            // and turns -45 degrees, which reads back as 315.
            Frames(25, 0.01f);
            Assert.Equal(-30f, wheel.GetRpm());
            Assert.Equal(0f, idler.GetRpm());
            Assert.Equal(90f, pinion.transform.localEulerAngles.z, 1);
            Assert.Equal(360f - 45f, wheel.transform.localEulerAngles.z, 1); // half the speed, the other way
        }

        [Fact]
        public void RobotPathPlaybackMovesTheTargetAlongTheTimedPosesOnceTheRoomGrantsTheLock()
        {
            // The target and the path register with the room under their network names, so the
            // host enters the hall before either is built.
            using var host = new AppStartHost();
            host.EnterHall();

            var target = GameObject.CreatePrimitive(PrimitiveType.Cube);
            target.name = "RobotTarget";
            target.SetActive(false);
            var handle = target.AddComponent<DragHandle>();
            handle.registrationMode = NetworkRegistrationMode.Link;
            handle.networkName = "RobotTarget";
            target.SetActive(true);
            var robot = new GameObject("RobotPath");
            robot.transform.position = new Vector3(0, 1, 0);
            // The path stays inactive until its target, startAnimated flag, poses, rotations and
            // times are set, so playback begins with the full path.
            robot.SetActive(false);
            var animator = robot.AddComponent<ArmTargetAnimator>();
            animator.registrationMode = NetworkRegistrationMode.Link;
            animator.networkName = "RobotPath";
            Set(animator, "target", target);
            Set(animator, "startAnimated", true);
            var start = new System.DateTime(2026, 1, 1);
            var poses = new List<Vector3> { Vector3.zero, new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1), Vector3.one, Vector3.one, Vector3.one };
            animator.SetPositions(poses.ToArray());
            animator.SetRotations(poses.ConvertAll(p => Quaternion.identity).ToArray());
            // Times count whole seconds from a fixed start. The first five poses are therefore one
            // second apart, and the leg from pose 1 to pose 2 lasts one second.
            animator.SetTimes(poses.ConvertAll(p => start.AddSeconds(poses.IndexOf(p))).ToArray());
            var indices = new List<int>();
            // Every index the animator reports is recorded, so the test sees both the sequence and
            // the latest pose index.
            animator.indexChangedEvent.AddListener(indices.Add);
            robot.SetActive(true);
            // Playback is checked only after the first index event has arrived and the target's
            // renderer is hidden; Until returns false if that does not happen within its limit of
            // 300.
            Assert.True(host.Until(() => indices.Count > 0 && !target.GetComponent<Renderer>().enabled, 300)); // playing hides the handle

            int frames = 0;
            while (indices[^1] != 1 && frames++ < 200) Frames(1, 0.05f);
            Assert.True(frames < 200);
            Frames(10, 0.05f); // half way from the 2nd to the 3rd pose, in the path's space
            // Ten 0.05 s frames are 0.5 s of the one-second leg from (1,0,0) to (1,1,0), which
            // gives (1,0.5,0). The path object sits at (0,1,0), so the world position is
            // (1,1.5,0). The 0.06 tolerance covers about one frame of offset from the moment index
            // 1 was seen. The message reports position, indices, frame count and ownership when
            // the test fails.
            Assert.True(Vector3.Distance(new Vector3(1, 1.5f, 0), target.transform.position) < 0.06f, target.transform.position + " " + string.Join(",", indices) + " f" + frames + " own " + animator.IsOwnedByMe());
            Assert.Equal(new[] { 0, 1 }, indices); // from the start pose on; the room does not send the linker its own -1 back
        }

        [Fact]
        public void Il600ControlLightBlinksEveryFourTenthsOfASecondUntilSwitched()
        {
            var lamp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            lamp.SetActive(false);
            // The ControlLight is added while the sphere is inactive, so onColor is set before it
            // wakes; until SetState is called the material is gray.
            var light = lamp.AddComponent<ControlLight>();
            Set(light, "onColor", Color.green);
            lamp.SetActive(true);
            var paint = lamp.GetComponent<MeshRenderer>().material;
            Assert.Equal(Color.gray, paint.color); // starts off

            light.SetState(ControlLight.LightMode.BLINK);
            var seen = new List<Color>();
            // Twelve 0.1 s frames are sampled after switching to BLINK; only the first eight are
            // compared.
            for (int i = 0; i < 12; i++) { Frames(1, 0.1f); seen.Add(lamp.GetComponent<MeshRenderer>().material.color); }
            // Samples at 0.1 to 0.3 s are on, 0.4 to 0.7 s off and 0.8 s on again, so the phase
            // flips every 0.4 s counted from SetState.
            Assert.Equal(new[] { Color.green, Color.green, Color.green, Color.gray, Color.gray, Color.gray, Color.gray, Color.green }, seen.GetRange(0, 8));
            light.SetState(ControlLight.LightMode.ON);
            // A full second after switching to ON the lamp must still be green, so the blinking
            // has stopped.
            Frames(10, 0.1f);
            Assert.Equal(Color.green, lamp.GetComponent<MeshRenderer>().material.color);
        }

        /// <summary>
        /// Adds the parts a widget expects: an Image and a Button for UIButton and UIImage, a
        /// Slider child for UISlider, and a Label text for every widget. The node stays inactive
        /// until the component is added, a slider's min and max texts point at the label, and
        /// network-aware widgets are taken offline before activation.
        /// </summary>
        static T Widget<T>(string name) where T : Component
        {
            var go = Node(name);
            go.SetActive(false);
            if (typeof(T) == typeof(UIButton) || typeof(T) == typeof(UIImage)) { go.AddComponent<Image>(); go.AddComponent<Button>(); }
            if (typeof(T) == typeof(UISlider)) Node("Slider", go.transform).AddComponent<Slider>();
            var label = Node("Label", go.transform).AddComponent<TextMeshProUGUI>();
            var c = go.AddComponent<T>();
            if (c is UISlider slider) slider.minimumValueText = slider.maximumValueText = label;
            if (c is NetworkObject n) Offline(n);
            go.SetActive(true);
            return c;
        }

        [Fact]
        public void MillingToolCircleIsFittedThroughThreeControlPointsAndCollinearPointsGiveNone()
        {
            var entry = Prefab("PointEntry");
            entry.AddComponent<Image>();
            entry.AddComponent<Button>();
            // The row prefab carries one TMP input field per coordinate, under the Input_X,
            // Input_Y and Input_Z names.
            foreach (var axis in new[] { "Input_X", "Input_Y", "Input_Z" }) Node(axis, entry.transform).AddComponent<TMP_InputField>();
            entry.AddComponent<ControlPointPositionListEntry>();
            var listGO = Node("ControlPoints");
            listGO.SetActive(false);
            listGO.AddComponent<ScrollRect>();
            var list = Offline(listGO.AddComponent<ControlPointsPositionListView>());
            list.slot = Node("Content", listGO.transform);
            list.entryPrefab = entry;
            list.addButton = Widget<UIButton>("Add");
            list.deleteButton = Widget<UIButton>("Delete");
            list.calculateButton = Widget<UIButton>("Calculate");
            listGO.SetActive(true);

            var toolGO = Node("SaveTool");
            toolGO.SetActive(false);
            toolGO.AddComponent<Button>();
            var tool = toolGO.AddComponent<SaveToolData>();
            // The twelve tool text fields are each a separate UIText widget named after the field
            // it fills, written with Set.
            foreach (var f in new[] { "radiusText", "xText", "yText", "zText", "newRadiusText", "newXText", "newYText", "newZText", "SelectedTool_Radius", "SelectedTool_X", "SelectedTool_Y", "SelectedTool_Z" })
                Set(tool, f, Widget<UIText>(f));
            toolGO.SetActive(true);
            var calcGO = Node("CalculateCircle");
            calcGO.SetActive(false);
            var calcButton = calcGO.AddComponent<Button>();
            var calc = calcGO.AddComponent<CalculateCircle>();
            Set(calc, "controlPointsListView", list);
            calc.toolData = tool;
            calc.saveButton = Widget<UIButton>("Save");
            calcGO.SetActive(true);
            // Three frames let the list, the tool and the calculator wake before any entries are
            // pushed.
            Frames(3);

            // All three points lie in the plane y = 2, each 5 from (3,2,1): (8,2,1) lies 5 along
            // x, (3,2,6) 5 along z and (-2,2,1) 5 back along x. With three entries the add button
            // is expected off and calculate on.
            list.UpdateEntries(new List<Vector3> { new Vector3(8, 2, 1), new Vector3(3, 2, 6), new Vector3(-2, 2, 1) });
            Assert.False(list.addButton.GetComponent<Button>().interactable);
            Assert.True(list.calculateButton.GetComponent<Button>().interactable);
            calcButton.onClick.Invoke();
            // The fit writes the radius and the centre with three decimals into the new-tool texts
            // and turns the save button on.
            Assert.Equal(("5.000", "3.000", "2.000", "1.000"), (tool.newRadiusText.GetText(), tool.newXText.GetText(), tool.newYText.GetText(), tool.newZText.GetText()));
            Assert.True(calc.saveButton.GetComponent<Button>().interactable);
            toolGO.GetComponent<Button>().onClick.Invoke(); // save: the fitted tool becomes the selected one
            // Saving copies the radius into SelectedTool_Radius, shown there with six decimals.
            Assert.Equal("5.000000", tool.SelectedTool_Radius.GetText());

            // (0,0,0), (1,0,1) and (2,0,2) all lie on one line, so no circle passes through them.
            list.UpdateEntries(new List<Vector3> { new Vector3(0, 0, 0), new Vector3(1, 0, 1), new Vector3(2, 0, 2) });
            calcButton.onClick.Invoke();
            Assert.Equal("5.000", tool.newRadiusText.GetText()); // a line has no circle: the last fit stays
        }

        [Fact]
        public void CapacitorLabComputesCapacityEnergyAndChargeAndLightsGreenAtOneJoule()
        {
            GameObject Plate(string name, float x)
            {
                var plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
                plate.name = name;
                plate.transform.localPosition = new Vector3(x, 0, 0);
                plate.transform.localScale = new Vector3(1, 0.2f, 0.2f); // 0.1 m x 0.1 m (the lab uses half the scale)
                plate.AddComponent<Fixture>();
                return plate;
            }
            // The positive and negative plates sit 0.01 m apart on x, which the logic reports as
            // the plate distance.
            Plate("CapacitorPlatePositive1", 0);
            Plate("CapacitorPlateNegative1", 0.01f);
            var logicGO = new GameObject("Capacitor");
            logicGO.SetActive(false);
            var logic = Offline(logicGO.AddComponent<CapacitorLogic>());
            var menuGO = Node("CapacitorMenu");
            menuGO.SetActive(false);
            var menu = menuGO.AddComponent<CapacitorMenu>();
            menu.spannung = Widget<UISlider>("Spannung");
            menu.hoehe = Widget<UISlider>("Hoehe");
            menu.energie = Widget<UISlider>("Energie");
            menu.abstand = Widget<UISlider>("Abstand");
            menu.kapazitat = Widget<UISlider>("Kapazitaet");
            menu.ladung = Widget<UISlider>("Ladung");
            menu.permittivitat = Widget<UIText>("Permittivitaet");
            menu.reset = Widget<UIButton>("Reset");
            menu.feedback = Widget<UIImage>("Feedback");
            // The logic and the menu are activated only once all the widgets exist; two frames
            // then let the logic take its plate values.
            logicGO.SetActive(true);
            menuGO.SetActive(true);
            Frames(2);
            // Expects a distance of 0.01 m and an area of 0.01 m², each compared within 1e-5 by
            // ToleranceComparer.
            Assert.Equal((0.01f, 0.01f), (logic.plateDistance, logic.plateArea), new ToleranceComparer());

            logic.SelectDielectricum("Vakuum"); // the material toggle the user picks
            logic.SetVoltage(475000); // W = C U^2 / 2 with C = e0 * 1 * 0.01 m^2 / 0.01 m
            Frames(2);
            // With vacuum C = 8.854188e-12 F. Then W = 8.854188e-12 × 2.25625e11 / 2 ≈ 0.9989 J,
            // and Q = C × U ≈ 4.2057e-6 C.
            Assert.Equal(8.854188e-12f, logic.capacity, 15);
            Assert.Equal(0.9989f, logic.energy, 3);
            Assert.Equal(8.854188e-12f * 475000, logic.charge, 9);
            // Just under one joule, the feedback icon is expected to be green.
            Assert.Equal("UIIcons/a_Traffic_green", menu.feedback.GetImageAssetPath());

            logic.SelectDielectricum("Glas"); // er = 6: six times the energy, the light goes red
            Frames(2);
            // A sixfold permittivity raises C and so W to about 5.99 J, and the icon turns red.
            Assert.Equal(6 * 0.9989f, logic.energy, 2);
            Assert.Equal("UIIcons/a_Traffic_red", menu.feedback.GetImageAssetPath());
            Assert.Equal("Permittivität (ε): 6 f/m", menu.permittivitat.GetText());
            logic.SelectDielectricum("Beton"); // unknown material: unchanged
            Frames(1);
            Assert.Equal(6 * 0.9989f, logic.energy, 2);
        }

        /// <summary>
        /// Compares float pairs within 1e-5 per item for Assert.Equal. GetHashCode returns 0 for
        /// every pair, so no two near-equal pairs are told apart by hash and Equals alone decides.
        /// </summary>
        sealed class ToleranceComparer : IEqualityComparer<(float, float)>
        {
            public bool Equals((float, float) a, (float, float) b) => Mathf.Abs(a.Item1 - b.Item1) < 1e-5f && Mathf.Abs(a.Item2 - b.Item2) < 1e-5f;
            public int GetHashCode((float, float) v) => 0;
        }
    }
}
