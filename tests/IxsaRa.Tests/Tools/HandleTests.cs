/*
 * Turns a RotationKnobHandle with the ray pointer in a ToolRig. Knob builds a flat knob at C with
 * a collider and a link transform, Turn presses on it and sweeps a quarter circle around it, and
 * the tests read the knob's yaw and the angles reported through diffAngleEvent. The second test
 * shows that an XR interaction started through InteractorEventAggregator blocks tool input until
 * it ends.
 */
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
        static readonly Vector3 C = new Vector3(0, -1, 5);

        static RotationKnobHandle Knob(ToolRig rig)
        {
            var knob = new GameObject("Knob");
            knob.transform.position = C;
            // The collider is flat in the xz plane, so a pointer aimed at C hits the knob.
            knob.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.05f, 0.2f);
            knob.AddComponent<NetworkTransformLinkObject>();
            var handle = knob.AddComponent<RotationKnobHandle>();
            rig.Step(5);
            return handle;
        }

        /// <summary>Presses on the knob and sweeps the pointer a quarter turn around it on its plane.</summary>
        static void Turn(ToolRig rig)
        {
            rig.PointAt(C); rig.Action("MouseButtonLeft").Press(); rig.Step(2);
            // The three points lie 0.5 from the centre and go from +x over the diagonal to +z, a
            // quarter turn in the knob's plane.
            foreach (var p in new[] { new Vector3(0.5f, 0, 0), new Vector3(0.35f, 0, 0.35f), new Vector3(0, 0, 0.5f) })
            {
                rig.PointAt(C + p); rig.Step();
            }
            rig.Action("MouseButtonLeft").Release(); rig.Step(2);
        }

        [Fact]
        public void TurningAKnobWithTheRayPointerRotatesItAboutItsAxis()
        {
            using var rig = new ToolRig();
            var handle = Knob(rig);
            var turns = new List<float>();
            handle.diffAngleEvent.AddListener(turns.Add);

            Turn(rig);
            // Moving from +x to +z about +y is −90°, which localEulerAngles shows as 270, while
            // the angles reported by the event add up to +90.
            Assert.Equal(270f, handle.transform.localEulerAngles.y, 0);
            Assert.Equal(90f, turns.Sum(), 0);
        }

        [Fact]
        public void ToolActionsAreBlockedWhileAnXRInteractionRuns()
        {
            using var rig = new ToolRig();
            var handle = Knob(rig);
            var xri = rig.Rig.gameObject.AddComponent<IxsaRa.Interactables.InteractorEventAggregator>();
            rig.Step(); // the tools hear of it once it has started
            try
            {
                xri.firstInteractionStarted.Invoke();
                Turn(rig);
                // While the interaction runs, the same turn leaves the knob at 0.
                Assert.Equal(0f, handle.transform.localEulerAngles.y, 0);

                xri.lastInteractionEnded.Invoke();
                Turn(rig);
                // After the interaction ends, the turn works again and gives the same 270.
                Assert.Equal(270f, handle.transform.localEulerAngles.y, 0);
            }
            finally { Object.DestroyImmediate(xri); }
        }
    }
}
