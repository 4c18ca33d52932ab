using System.Collections.Generic;
using IxsaRa.Tests.UI;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>Machine and lab simulations (Velbevo vario drive, ...), placed as their scenes hold them.</summary>
    [Collection("Engine")]
    public class MachineLabTests : UiScene
    {
        static Gear NewGear(string name, int teeth)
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
            var mesh = pinion.gameObject.AddComponent<GearConnection>();
            Set(mesh, "drivingGear", pinion);
            Set(mesh, "drivenGears", new List<Gear> { wheel });
            var mesh2 = wheel.gameObject.AddComponent<GearConnection>();
            Set(mesh2, "drivingGear", wheel);
            Set(mesh2, "drivenGears", new List<Gear> { idler });
            var motor = new GameObject("Motor").AddComponent<DriverMotor>();
            motor.gear = pinion;
            foreach (var g in new[] { pinion, wheel, idler }) g.gameObject.SetActive(true);
            Frames(1);

            motor.SetRPM(60); // one turn per second
            Frames(25, 0.01f);
            Assert.Equal(-30f, wheel.GetRpm());
            Assert.Equal(0f, idler.GetRpm());
            Assert.Equal(90f, pinion.transform.localEulerAngles.z, 1);
            Assert.Equal(360f - 45f, wheel.transform.localEulerAngles.z, 1); // half the speed, the other way
        }
    }
}
