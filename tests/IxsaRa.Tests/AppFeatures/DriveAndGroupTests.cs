/*
 * Tests the vario drive model and the mechanics around it. VarioDriveController turns a normalised
 * driving velocity into a Stelleinheit value, a Stellachse angle, bolt positions and displayed
 * speed. Further tests cover snapping to neutral, the joystick lever, a planetary gear set, the
 * shears linkage and group visibility. BuildDrive assembles the controller with its Stellachse and
 * three bolts for the drive tests; the other tests build their own objects. The player is reset
 * before and after each test, and every test steps it before asserting so the components have
 * initialised.
 */
using System;
using IxsaRa.Tests.Behavior;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    [Collection("Engine")]
    public class DriveAndGroupTests : IDisposable
    {
        public DriveAndGroupTests() { Player.Reset(); }
        public void Dispose() => Player.Reset();

        /// <summary>
        /// Keeps the root inactive until the Stellachse has its three bolt fields injected. It
        /// returns the axis and bolt objects so tests can read the bolt positions.
        /// </summary>
        internal static VarioDriveController BuildDrive(out Stellachse axis, out GameObject[] bolts)
        {
            GameObject root = SceneFields.InactiveRoot("VarioDrive");
            VarioDriveController controller = root.AddComponent<VarioDriveController>();
            GameObject axisGo = root.Child("Stellachse");
            bolts = new[] { axisGo.Child("Bolt1"), axisGo.Child("Bolt2"), axisGo.Child("Bolt3") };
            axis = axisGo.AddComponent<Stellachse>().With("bolt1", bolts[0]).With("bolt2", bolts[1]).With("bolt3", bolts[2]);
            root.SetActive(true);
            return controller;
        }

        [Fact]
        public void DriveVelocityMovesTheStelleinheitAndTheShaftBolts()
        {
            VarioDriveController controller = BuildDrive(out Stellachse axis, out GameObject[] bolts);
            var display = new GameObject("Display").AddComponent<VelbevoOneDisplay>();
            var velocityText = new GameObject("v").AddComponent<TextMeshProUGUI>();
            // The display gets the controller and both text fields; the rpm text is wired only so
            // the display has one, and it is not checked.
            display.With("varioDriveController", controller).With("tmpText_velocity", velocityText).With("tmpText_rpm", new GameObject("r").AddComponent<TextMeshProUGUI>());
            Player.Step(0.02f);

            // Neutral: velocity 0 -> Stelleinheit 0.5454546 (the shaft at 0 degrees).
            Assert.Equal(0.5454546f, controller.stelleinheit, 4);
            // At neutral the planetary gear ratio reads 1.
            Assert.Equal(1f, controller.planetaryGearRatio);

            controller.SetNormalizedDrivingVelocity(1f);
            Player.Step(0.02f);
            // At full forward the Stellachse angle is 0 and bolt 3 sits at z -0.145.
            Assert.Equal(0f, axis.GetAngle(), 4);
            // Full forward: -180 degrees, bolt 3 at the first table value.
            Assert.Equal(-0.145f, bolts[2].transform.localPosition.z, 4);
            // Velocity 1 shows 60.00 and velocity -1 shows -30.00, so forward spans 60 km/h and
            // reverse spans 30 km/h. This matches 0.05 × 60 = 3 km/h in the snapping test.
            Assert.Equal("60.00", velocityText.text);

            controller.SetNormalizedDrivingVelocity(-1f);
            Player.Step(0.02f);
            // At full reverse the axis angle is 1 and bolt 3 moves to z -0.1635.
            Assert.Equal(1f, axis.GetAngle(), 4);
            Assert.Equal(-0.1635f, bolts[2].transform.localPosition.z, 4);
            Assert.Equal("-30.00", velocityText.text);
        }

        [Fact]
        public void HalfReverseSetsTheStelleinheitHalfwayToFullReverse()
        {
            VarioDriveController controller = BuildDrive(out _, out _);
            Player.Step(0.02f);
            controller.SetNormalizedDrivingVelocity(-0.5f);
            Player.Step(0.02f);
            // Full reverse puts the Stelleinheit at 1, so half reverse gives (0.5454546 + 1) / 2 ≈
            // 0.7727.
            Assert.Equal((0.5454546f + 1f) / 2f, controller.stelleinheit, 4);
        }

        [Fact]
        public void SlowDrivingSnapsToNeutral()
        {
            VarioDriveController controller = BuildDrive(out _, out _);
            Player.Step(0.02f);
            controller.SetNormalizedDrivingVelocity(0.05f);
            controller.TestForNeutralDrivingModeSnapping(0.05f); // 3 km/h < 5
            Assert.Equal(0f, controller.GetNormalizedDrivingVelocity());
            controller.SetNormalizedDrivingVelocity(0.1f);
            controller.TestForNeutralDrivingModeSnapping(0.1f); // 6 km/h stays
            Assert.Equal(0.1f, controller.GetNormalizedDrivingVelocity());
        }

        [Fact]
        public void JoystickLeverAngleDrivesTheVelocityAndSnapsToNeutralWhenSlow()
        {
            VarioDriveController controller = BuildDrive(out _, out _);
            GameObject stick = SceneFields.InactiveRoot("Joystick");
            // The grab knob sits 1 m above the lever's pivot.
            GameObject knob = stick.Child("Grabbable", new Vector3(0, 1, 0));
            var joystick = stick.AddComponent<VelbevoOneJoystickController>();
            joystick.myGrabbable = knob;
            joystick.varioDriveController = controller;
            stick.SetActive(true);
            Player.Step(0.02f);

            // Gives a point on the unit circle, deg degrees from vertical and tilted towards -x.
            // For 20 it gives (-0.342, 0.940, 0), which is a +20 degree rotation about z.
            Vector3 Tilted(float deg) => new Vector3(-Mathf.Sin(deg * Mathf.Deg2Rad), Mathf.Cos(deg * Mathf.Deg2Rad), 0);
            joystick.StartGrabInteraction();
            knob.transform.position = Tilted(20); // half of the 40 degree forward range
            Player.Step(0.02f);
            joystick.StopGrabInteraction();
            // A 20 degree tilt out of a 40 degree forward range gives 20 / 40 = 0.5, and the lever
            // itself ends up rotated 20 degrees.
            Assert.Equal(0.5f, controller.GetNormalizedDrivingVelocity(), 3);
            Assert.Equal(20f, stick.transform.localRotation.eulerAngles.z, 1);

            joystick.StartGrabInteraction();
            knob.transform.position = Tilted(2); // 3 km/h: below 5, snaps back
            Player.Step(0.02f);
            joystick.StopGrabInteraction();
            // 2 / 40 = 0.05 gives 3 km/h, so on release the velocity snaps to 0 and the lever
            // returns upright.
            Assert.Equal(0f, controller.GetNormalizedDrivingVelocity());
            Assert.Equal(0f, stick.transform.localRotation.eulerAngles.z, 1);
        }

        [Fact]
        public void PlanetaryGearSplitsTheCarrierSpeedByTheRatio()
        {
            GameObject root = SceneFields.InactiveRoot("Planetary");
            // Local helper that adds a Gear with the given tooth count turning about the forward
            // axis.
            Gear Make(GameObject go, int teeth) => go.AddComponent<Gear>().With("teeth", teeth).With("axisDir", Vector3.forward);
            Gear sun = Make(root.Child("Sun"), 20), ring = Make(root.Child("Ring"), 60);
            GameObject carrierGo = root.Child("Carrier");
            // The carrier gets 1 tooth; the planet, 20 teeth, is a child of the carrier.
            Gear carrier = Make(carrierGo, 1), planet = Make(carrierGo.Child("Planet"), 20);
            var gear = root.AddComponent<PlanetaryGear>();
            gear.sunObj = sun.gameObject; gear.ringObj = ring.gameObject; gear.carrierObj = carrierGo;
            root.SetActive(true);
            Player.Step(0.02f);
            // Every case below starts from the carrier turning at 100 rpm.
            carrier.SetRpm(100);

            gear.SetRatio(0f); // locked: all turn with the carrier
            gear.Rotate();
            Assert.Equal(100f, sun.GetRpm());
            Assert.Equal(100f, ring.GetRpm());

            // The asserts hold sun × 20 + ring × 60 = carrier × 80. With the sun at half the
            // ring's speed, 70 × ring = 8000, so the ring turns at about 114.29 rpm and the sun at
            // about 57.14 rpm. The planet gets -20 × (114.29 - 100) / 60 ≈ -4.76 rpm.
            gear.SetRatio(0.5f); // ring faster, sun at half the ring speed
            gear.Rotate();
            Assert.Equal(8000f / 70f, ring.GetRpm(), 3);
            Assert.Equal(4000f / 70f, sun.GetRpm(), 3);
            Assert.Equal(-20f * (8000f / 70f - 100f) / 60f, planet.GetRpm(), 3);

            gear.SetRatio(-0.5f); // sun faster
            gear.Rotate();
            // With the ring at half the sun's speed, 20 × sun + 30 × sun = 8000, so the sun turns
            // at 160 rpm and the ring at 80 rpm.
            Assert.Equal(8000f / 50f, sun.GetRpm(), 3);
            Assert.Equal(4000f / 50f, ring.GetRpm(), 3);
        }

        [Fact]
        public void ShearsTurnToTheIntersectionOfTheirTwoCircles()
        {
            GameObject root = SceneFields.InactiveRoot("Shears");
            // A is at the origin and B at (2, 0, 0), so the target (1, 1, 0) is sqrt(2) from both.
            GameObject a = root.Child("ShearsSchere1", Vector3.zero);
            GameObject b = root.Child("ShearsSchere2", new Vector3(2, 0, 0));
            GameObject target = new GameObject("Hydro-M");
            target.transform.position = new Vector3(1, 1, 0);
            var shears = root.AddComponent<ShearControl>().With("intersetObject", target);
            root.SetActive(true); // radii sqrt(2); start at the lower intersection (1,-1)

            b.transform.localPosition = new Vector3(1.5f, 0, 0);
            shears.RotateShears();
            // Circles of radius sqrt(2) 1.5 apart meet at (0.75, -1.199): A turns by -12.97, B by +12.97 degrees.
            Assert.Equal(360f - 12.97f, a.transform.localEulerAngles.z, 1);
            Assert.Equal(12.97f, b.transform.localEulerAngles.z, 1);

            // Circles apart: no intersection; the target falls back to the origin (A's centre, angle 0).
            b.transform.localPosition = new Vector3(5, 0, 0);
            shears.RotateShears();
            Assert.Equal(45f, a.transform.localEulerAngles.z, 1);
        }

        [Fact]
        public void GroupVisibilityIsRememberedForObjectsThatComeLater()
        {
            var shown = new GameObject("Arrow");
            var early = SceneFields.InactiveRoot("Early");
            early.AddComponent<VisibilityEnableBehaviour>().With("visibilityGroupName", "arrows").With("visualization", shown);
            early.SetActive(true);

            // Hiding the "arrows" group deactivates the visualization of each member.
            VisibilityManager.instance.Toggle("arrows", false);
            Assert.False(shown.activeSelf);

            // An object of the group enabled afterwards takes the remembered state.
            var lateShown = new GameObject("LateArrow");
            var late = SceneFields.InactiveRoot("Late");
            late.AddComponent<VisibilityEnableBehaviour>().With("visibilityGroupName", "arrows").With("visualization", lateShown);
            late.SetActive(true);
            Assert.False(lateShown.activeSelf);

            // Another group is untouched; a disabled object leaves the group.
            VisibilityManager.instance.Toggle("labels", false);
            Assert.False(lateShown.activeSelf);
            late.SetActive(false);
            VisibilityManager.instance.Toggle("arrows", true);
            Assert.True(shown.activeSelf);
            Assert.False(lateShown.activeSelf);
        }
    }
}
