/*
 * Builds the hydrostatic loop of the vario drive from a drive controller, a planetary gear, meshed
 * motor and pump gears and three tilt units (pump, rear motor, front motor), each a Kippeinheit
 * with two pistons plus a HydroComponent. The swash plates are driven to their limits, and the
 * test checks piston displacement, the planetary ratio the controller settles on after 80 frames,
 * the unit speeds, and how the pump's flow speed splits between the front and rear routes. Tilting
 * the pump to the positive side then checks that the motors reverse and the flows change colour.
 */
using System.Collections.Generic;
using System.Linq;
using IxsaRa.Tests.Behavior;
using IxsaRa.Tests.UI;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Velbevo vario drive, hydrostatic part: tilt units set the hydro units' displacement, the pump shares the motor speed out.</summary>
    [Collection("Engine")]
    public class HydroDriveTests : UiScene
    {
        /// <summary>
        /// Each piston sits 0.3 ahead of the root and 0.02 to one side, with a rod child 0.3 back
        /// at the root's plane. The limits are set through With while the root is inactive, so the
        /// tilt unit's start-up reads them.
        /// </summary>
        static HydroComponent TiltUnit(string name, float minRot, float maxRot, out Kippeinheit tilt)
        {
            var go = SceneFields.InactiveRoot(name);
            GameObject Piston(string p, float x) { var piston = go.Child(p, new Vector3(x, 0, 0.3f)); piston.Child("Rod", new Vector3(0, 0, -0.3f)); return piston; }
            tilt = go.AddComponent<Kippeinheit>().With("pistonL", Piston("PistonL", -0.02f)).With("pistonR", Piston("PistonR", 0.02f))
                .With("cylinder", new GameObject(name + "Housing")).With("minRot", minRot).With("maxRot", maxRot);
            var hydro = go.AddComponent<HydroComponent>();
            go.SetActive(true);
            return hydro;
        }

        [Fact]
        public void TiltedUnitsRegulateTheRatioShareThePumpSpeedAndSetTheFlows()
        {
            // Reuses the drive builder of the group tests; its two out values are not needed here.
            var controller = DriveAndGroupTests.BuildDrive(out _, out _);
            controller.gameObject.Child("Planetary").AddComponent<PlanetaryGear>();
            Gear motorGear = MachineLabTests.NewGear("MotorGear", 20), pumpGear = MachineLabTests.NewGear("PumpGear", 20);
            Gear rearGear = MachineLabTests.NewGear("RearHydroGear", 30), axle = MachineLabTests.NewGear("RearAxle", 50);
            motorGear.gameObject.AddComponent<GearConnection>().With("drivingGear", motorGear).With("drivenGears", new List<Gear> { pumpGear }); // the controller runs the motor backwards; the meshing pump gear turns forwards
            // An axis connection ties the rear hydro gear to the rear axle, so the axle's speed
            // equals the rear unit's below.
            rearGear.gameObject.AddComponent<AxisConnection>().With("drivingGear", rearGear).With("drivenGears", new List<Gear> { axle });
            controller.gameObject.Child("Motor").AddComponent<DriverMotor>().gear = motorGear;

            var pump = TiltUnit("Pump", -30, 30, out Kippeinheit pumpTilt);
            var rear = TiltUnit("RearMotor", 0, 30, out Kippeinheit rearTilt).With("gear", rearGear);
            var front = TiltUnit("FrontMotor", 0, 90, out Kippeinheit frontTilt);
            // The pump is driven through the gear it is attached to, which meshes with the motor
            // gear.
            pumpGear.connectedHydroComponent = pump;
            var flowRoot = SceneFields.InactiveRoot("Flows");
            var flows = new[] { "Pump", "Front", "Rear" }.Select(n => MachineDisplayTests.Route(flowRoot, n, Color.blue, Color.cyan)).ToArray();
            var flowControl = flowRoot.AddComponent<FlowVisualizationControl>();
            flowControl.pumpFlowVisComponents = new[] { flows[0].gameObject };
            flowControl.frontFlowVisComponents = new[] { flows[1].gameObject };
            flowControl.rearFlowVisComponents = new[] { flows[2].gameObject };
            // An empty occluder array, because this test shows no housing.
            flowControl.occluders = new GameObject[0];
            flowRoot.SetActive(true);
            // The pump is the driving unit; its fields link the two motors it feeds, the
            // controller, the flow control, the rear axle gear and a 25-tooth sun gear.
            pump.isDriver = true;
            pump.connectedHydro = new List<HydroComponent> { rear, front };
            pump.varioDriveController = controller;
            pump.flowVisControl = flowControl;
            pump.With("rearAxisGear", axle).With("sunGear", MachineLabTests.NewGear("Sun", 25));
            // The gears are activated only now, after their connections and hydro links are in
            // place.
            foreach (var g in new[] { motorGear, pumpGear, rearGear, axle }) g.gameObject.SetActive(true);
            Frames(1);

            pumpTilt.Rotate(-5000); // the swash plates stop at their limits
            rearTilt.Rotate(5000);
            frontTilt.Rotate(5000);
            // Ranges are pump -30..30, rear 0..30 and front 0..90, so the large rotations clamp to
            // -30, 30 and 90.
            Assert.Equal((-30f, 30f, 90f), (pumpTilt.GetRotation(), rear.GetAngle(), front.GetAngle()));
            // An angle of -30 degrees reads back as 330 in local Euler angles.
            Assert.Equal(330f, pumpTilt.transform.localEulerAngles.y, 2);
            // These equal the sine of each clamped angle's size: sin 30 = 0.5 for the pump and
            // rear, sin 90 = 1 for the front.
            Assert.Equal((0.5f, 0.5f, 1f), (pump.GetPistonDisplacement(), rear.GetPistonDisplacement(), front.GetPistonDisplacement()));
            // The right piston, now at (-0.153, 0.270) from its housing anchor, turns to acos(-0.270 / 0.3 rod) = 154.1 degrees, less the plate's own 330, plus 90.
            Assert.Equal(274.08f, pumpTilt.GetPiston(1).transform.localEulerAngles.y, 1);

            Frames(80);
            // The pump's share is 0.5 / (0.5 + 1); requested = ratio * share meets actual = 1 - ratio at 0.75.
            Assert.Equal(0.75f, controller.GetPlanetaryGearRatioNormalized(), 3);
            // Expected motor speed: the settled ratio 0.75, times the pump's share 0.5 / 1.5 =
            // 1/3, times 1.245612 and 20.
            float orbit = 0.75f * (1f / 3f) * 1.245612f * 20f;
            Assert.Equal(orbit, rear.GetRPM(), 3);
            Assert.Equal(orbit, front.GetRPM(), 3);
            Assert.Equal(orbit, axle.GetRpm(), 3); // on the rear unit's shaft
            // The pump route runs at orbit / 20, and the two motor routes split it by angle: rear
            // 30 / (30 + 90) = 0.25, front 90 / 120 = 0.75.
            Assert.Equal(orbit / 20f, flows[0].GetFlowSpeed(), 3);
            Assert.Equal(0.25f * orbit / 20f, flows[2].GetFlowSpeed(), 3); // by the angle shares 30 : 90
            Assert.Equal(0.75f * orbit / 20f, flows[1].GetFlowSpeed(), 3);

            pumpTilt.Rotate(5000); // over to positive: reverse
            // A single frame carries the direction change to the units and to the flow colours.
            Frames(1);
            Assert.Equal(-rear.GetRPM(), front.GetRPM());
            Assert.Equal(Color.blue, flows[0].GetComponent<Renderer>().material.color); // the flows run the other way
        }
    }
}
