using System.Collections.Generic;
using IxsaRa.Tests.UI;
using Mechanics;
using TelneMex;
using UnityEngine;
using vBELTARIA;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The vBELTARIA suction-arm scene, placed the way its scene file holds it, running without a room.</summary>
    [Collection("Engine")]
    public class BeltariaTests : UiScene
    {
        internal static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, expected + " != " + actual);

        static JointControl Joint(string name, Transform parent, Vector3 local, Vector3 axis, float min, float max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var j = go.AddComponent<JointControl>();
            j.axis = axis; j.minAngle = min; j.maxAngle = max;
            return j;
        }

        /// <summary>Arm root, P0 (swing) .. P4 (nozzle) with three 1 m links after the lift joint P1.</summary>
        static (GameObject arm, ArmController controller, IKTargetController targetController, GameObject target, List<JointControl> joints) BuildArm()
        {
            var taskManagerGO = new GameObject("TaskManager");
            taskManagerGO.SetActive(false);
            Offline(taskManagerGO.AddComponent<TaskManager>());
            taskManagerGO.SetActive(true);

            var root = new GameObject("ArmRoot");
            var p0 = Joint("P0", root.transform, Vector3.zero, Vector3.up, -170, 170);
            var p1 = Joint("P1", p0.transform, new Vector3(0, 1, 0), Vector3.forward, -90, 90);
            var p2 = Joint("P2", p1.transform, new Vector3(1, 0, 0), Vector3.forward, -100, 0);
            var p3 = Joint("P3", p2.transform, new Vector3(1, 0, 0), Vector3.forward, -100, 0);
            var p4 = Joint("P4", p3.transform, new Vector3(1, 0, 0), Vector3.forward, -180, 180);
            var joints = new List<JointControl> { p0, p1, p2, p3, p4 };

            var camera = new GameObject("Camera");
            camera.transform.rotation = Quaternion.Euler(0, 90, 0); // looks along +x
            var target = new GameObject("IKTarget");
            target.transform.position = new Vector3(2f, 1, 0);
            target.SetActive(false);
            Offline(target.AddComponent<NetworkObject>());
            target.SetActive(true);

            var arm = new GameObject("Arm");
            arm.SetActive(false);
            var ik = arm.AddComponent<BELTARIA_IK>();
            ik.P0 = p0.gameObject; ik.P1 = p1.gameObject; ik.P2 = p2.gameObject; ik.P3 = p3.gameObject; ik.P4 = p4.gameObject; ik.armRoot = root;
            var movement = Offline(arm.AddComponent<ArmMovementController>());
            movement.joints = joints;
            var targetController = arm.AddComponent<IKTargetController>();
            Set(targetController, "ikTarget", target);
            Set(targetController, "relativeMovementList", new List<GameObject> { camera });
            var controller = Offline(arm.AddComponent<ArmController>());
            Set(controller, "ik", ik);
            Set(controller, "movementCtrl", movement);
            Set(controller, "ikTarget", target);
            arm.SetActive(true);
            Frames(3, 0.1f);
            return (arm, controller, targetController, target, joints);
        }

        [Fact]
        public void IkModeFollowsTheTargetAndSnapsItBackWhenUnreachable()
        {
            var (_, controller, move, target, joints) = BuildArm();
            Assert.Equal(ArmController.KinematicMode.Inverse, controller.GetControlMode());
            controller.TakeOver(); // the operator's "take over" button

            // 3 m/s along the camera's heading (+x) and to its right (-z) for one 0.1 s frame
            move.MoveForwardsBackwards(1);
            move.MoveLeftRight(1);
            Frames(1, 0.1f);
            Near(new Vector3(2.3f, 1, -0.3f), target.transform.position);
            // The solved swing of P0 turns the arm towards the target (atan(0.3 / 2.3)), through the networked angle list.
            Assert.Equal(7.43f, joints[0].GetAngle(), 2);

            for (int i = 0; i < 3; i++) { move.MoveForwardsBackwards(1); Frames(1, 0.1f); } // 2.6, 2.9, then 3.2: beyond the 3 m of links
            Near(new Vector3(2.9f, 1, -0.3f), target.transform.position);
        }
    }
}
