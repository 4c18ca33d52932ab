using System.Linq;
using IxsaRa.Core;
using IxsaRa.Tests.Behavior;
using IxsaRa.Tests.Tools;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The vario drive's speed knob: StelleinheitManipulatorCreator equips the scene object's linked Nexus twin, and the
    /// ray pointer tool turns it with the mouse (RotationManipulator) into the networked drive speed.</summary>
    /// <summary>The other user's copy of the knob's networked value.</summary>
    public class KnobTwin : NetworkObject
    {
        public float value;
        protected override void Awake()
        {
            AddProperty("stelleinheitValue", new NetworkProperty<float>(v => value = v));
            base.Awake();
        }
    }

    [Collection("Engine")]
    public class DriveKnobTests
    {
        [Fact]
        public void TurningTheLinkedKnobAQuarterWithTheMouseSetsTheDriveSpeed()
        {
            Fixture.ClearFixtures();
            using var rig = new ToolRig();
            Transform cam = rig.Camera.transform;
            GameObject drive = SceneFields.InactiveRoot("VarioDrive");
            var controller = drive.AddComponent<VarioDriveController>();
            GameObject axis = drive.Child("Stellachse");
            GameObject Bolt(string name) { var b = axis.Child(name); b.AddComponent<Stellstange>(); return b; }
            axis.AddComponent<Stellachse>().With("bolt1", Bolt("Bolt1")).With("bolt2", Bolt("Bolt2")).With("bolt3", Bolt("Bolt3"));
            drive.SetActive(true);
            var slider = new GameObject("SpeedSlider").AddComponent<Slider>();
            slider.minValue = -1;
            var text = new GameObject("SpeedText").AddComponent<TextMeshProUGUI>();

            // the scene's knob, facing the camera 3 m ahead, and its Nexus twin that the scene's animation links to it
            var knob = new GameObject("Stelleinheit");
            knob.transform.SetPositionAndRotation(cam.position + cam.forward * 3f, Quaternion.LookRotation(-cam.forward, cam.up));
            knob.AddComponent<Fixture>();
            var twin = new GameObject("StelleinheitNexus");
            twin.AddComponent<Fixture>();
            twin.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0.1f);
            var creator = knob.AddComponent<StelleinheitManipulatorCreator>();
            creator.lineRenderer = new GameObject("KnobLine").AddComponent<LineRenderer>();
            creator.varioDriveController = controller;
            creator.drivingVelocityText = text;
            creator.stelleinheitSlider = slider;
            AnimationLinker.instance.LoadAnimationFromJson("{\"animationLinks\":[{\"nameLead\":\"Stelleinheit\",\"nameFollow\":\"StelleinheitNexus\"}]}");
            Assert.True(rig.Host.Until(() => twin.GetComponent<StelleinheitManipulator>() != null, 100));
            rig.Step(2);

            // pressed on the knob's centre, then swept from its right to above it: a quarter turn
            Vector3 pivot = knob.transform.position;
            rig.PointAt(pivot);
            rig.Action("MouseButtonLeft").Press();
            rig.Step(3);
            rig.PointAt(pivot + cam.right * 0.3f); rig.Step();
            rig.PointAt(pivot + cam.up * 0.3f); rig.Step();
            rig.Action("MouseButtonLeft").Release();
            rig.Step(2);

            float v = controller.GetNormalizedDrivingVelocity();
            Assert.Equal(90f / 500f, Mathf.Abs(v), 2); // 500 degrees of turn per unit
            Assert.Equal(v, slider.value);
            Assert.Equal(System.Math.Round(controller.CalcActualDrivingVelocity(v), 2) + " km/h", text.text);

            // a second user's scene links its knob twin by the same name and shows the same speed
            var other = AppStart.SceneSessionTests.SecondClient(rig.Host, rig.Host.Scene);
            var theirs = (KnobTwin)NetworkObject.AddNetworkObjectComponent<KnobTwin>(new GameObject("StelleinheitNexus"), NetworkRegistrationMode.Link,
                PersistenceLevel.Global, "StelleinheitStelleinheitManipulator", other);
            Assert.True(UnityEngine.StandIn.Player.StepUntil(() => theirs.value == v, AppStart.AppStartHost.Dt, 600, 17));

            // the slider sets the speed too; below 0.5 km/h it snaps to standstill
            slider.value = 0.005f; // 0.3 km/h
            Assert.Equal(0f, controller.GetNormalizedDrivingVelocity());
            Assert.Equal("0 km/h", text.text);
        }
    }
}
