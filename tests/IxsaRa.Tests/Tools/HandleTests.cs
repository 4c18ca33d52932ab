using System.Collections.Generic;
using System.Linq;
using IxsaRa.Core;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.Tools
{
    [Collection("Engine")]
    public class HandleTests
    {
        [Fact]
        public void TurningAKnobWithTheRayPointerRotatesItAboutItsAxis()
        {
            using var rig = new ToolRig();
            var knob = new GameObject("Knob");
            Vector3 c = new Vector3(0, -1, 5);
            knob.transform.position = c;
            knob.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.05f, 0.2f);
            knob.AddComponent<NetworkTransformLinkObject>();
            var handle = knob.AddComponent<RotationKnobHandle>();
            var turns = new List<float>();
            handle.diffAngleEvent.AddListener(turns.Add);
            rig.Step(5);

            rig.PointAt(c); rig.Action("MouseButtonLeft").Press(); rig.Step(2);
            foreach (var p in new[] { new Vector3(0.5f, 0, 0), new Vector3(0.35f, 0, 0.35f), new Vector3(0, 0, 0.5f) })
            {
                rig.PointAt(c + p); rig.Step();
            }
            rig.Action("MouseButtonLeft").Release(); rig.Step(2);

            Assert.Equal(270f, knob.transform.localEulerAngles.y, 0);
            Assert.Equal(90f, turns.Sum(), 0);
        }
    }
}
