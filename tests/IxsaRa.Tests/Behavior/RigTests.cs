using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxsaRa.Behavior;
using Mechanics;
using TelneMex;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.Behavior
{
    /// <summary>Behaviour rigs (003 export/import, kinematic helpers) and the Mechanics joints/IK (015).</summary>
    [Collection("Engine")]
    public class RigTests : IDisposable
    {
        public RigTests() { Player.Reset(); Fixture.ClearFixtures(); }
        public void Dispose() { Player.Reset(); Fixture.ClearFixtures(); }

        static JointControl Joint(GameObject go, Vector3 axis, float min, float max)
            => go.AddComponent<JointControl>().With("axis", axis).With("minAngle", min).With("maxAngle", max);

        [Fact]
        public void ExportedRigImportsIntoAnEqualTreeWithLinkedComponents()
        {
            var rig = SceneFields.InactiveRoot("Rig");
            var j1 = rig.Child("J1", new Vector3(0, 1, 0));
            Joint(j1, Vector3.forward, -90, 90);
            j1.AddComponent<Fixture>().With("name", "ArmBase");
            var tip = j1.Child("Tip", new Vector3(1, 0, 0));
            var slide = rig.Child("Slide");
            slide.AddComponent<TranslationControl>().With("axis", Vector3.right).With("maxLimit", 2f);
            rig.Child("Anim").AddComponent<TransformAnimator>().With("transformControl", slide.GetComponent<TransformControl>()).With("speed", 0.5f);
            rig.Child("Keep").AddComponent<KeepRotationRelativeToTarget>().With("relativeTarget", j1);
            var target = rig.Child("Target", new Vector3(1, 2, 0));
            rig.Child("Align").AddComponent<AlignRotationToTarget>().With("alignmentTargetGO", target).With("offsetTransformGO", rig).With("localTransformGO", rig).With("localRotationAxis", Vector3.up);
            rig.AddComponent<GenericArmIK>().With("ikTarget", target).With("jointObjs", new List<GameObject> { j1, tip });
            string path = Path.Combine(Path.GetTempPath(), "rig-" + Guid.NewGuid() + ".json");
            var exporter = new GameObject("Exporter").AddComponent<BehaviorObjectExporter>().With("exportPath", path).With("objectToExport", rig);
            rig.SetActive(true);

            exporter.Call("ExportToFile");                           // the editor's context-menu item
            var importer = new GameObject("Importer").AddComponent<BehaviorObjectImporter>().With("generateFixtures", true);
            GameObject loaded = null;
            importer.behaviorObjectLoaded.AddListener(go => loaded = go);
            importer.GenerateSerizalizedBehaviorFromJson(File.ReadAllText(path));
            File.Delete(path);

            Assert.NotNull(loaded);
            Assert.Equal(importer.GetComponentCount(rig), importer.GetComponentCount(loaded));
            var copy = loaded.transform.Find("Rig");
            Assert.Equal(new[] { "J1", "Slide", "Anim", "Keep", "Target", "Align" }, copy.Cast<Transform>().Select(t => t.name));
            Assert.Equal(new Vector3(1, 0, 0), copy.Find("J1/Tip").localPosition);
            var joint = copy.Find("J1").GetComponent<JointControl>();
            Assert.Equal((Vector3.forward, -90f, 90f), (joint.GetAxis(), joint.GetMinAngle(), joint.GetMaxAngle()));
            Assert.Equal("ArmBase", copy.Find("J1").GetComponent<Fixture>().name);
            Assert.Same(copy.Find("Slide").GetComponent<TranslationControl>(), copy.Find("Anim").GetComponent<TransformAnimator>().GetTransformControl());
            Assert.Same(copy.Find("J1").gameObject, copy.Find("Keep").GetComponent<KeepRotationRelativeToTarget>().GetRelativeTarget());
            Assert.Equal(new[] { "J1", "Tip" }, copy.GetComponent<GenericArmIK>().GetJointObjs().Select(g => g.name));
        }

        [Fact]
        public void GenericArmIKBendsLimitedJointsToReachTheTarget()
        {
            var arm = SceneFields.InactiveRoot("Arm");
            var shoulder = arm.Child("Shoulder");
            Joint(shoulder, Vector3.forward, -180, 180);
            var elbow = shoulder.Child("Elbow", new Vector3(1, 0, 0));
            Joint(elbow, Vector3.forward, -150, 150);
            var tip = elbow.Child("Tip", new Vector3(1, 0, 0));
            var target = new GameObject("Target");
            target.transform.position = new Vector3(0.5f, 1.2f, 0);
            var ik = arm.AddComponent<GenericArmIK>().With("ikTarget", target).With("jointObjs", new List<GameObject> { shoulder, elbow, tip });
            bool setupDone = false;
            ik.IKSetupDoneEvent.AddListener(() => setupDone = true);
            arm.SetActive(true);

            for (int i = 0; i < 5; i++) Player.Step(0.02f);

            Assert.True(setupDone);
            Assert.True(Vector3.Distance(tip.transform.position, target.transform.position) < 0.01f);
            Assert.True(shoulder.GetComponent<JointControl>().SetAngle(200));   // beyond the limit: clamped and reported
            Assert.Equal(180f, shoulder.GetComponent<JointControl>().GetAngle());
        }

        [Fact]
        public void GenericIKRejectsTargetsOutOfReachOrSwingLimitsAndSolvesTheRest()
        {
            var excavator = SceneFields.InactiveRoot("Excavator");
            var p0 = excavator.Child("P0");
            Joint(p0, Vector3.up, -90, 90);
            GameObject Link(string name, float x) { var go = p0.Child(name, new Vector3(x, 1, 0)); Joint(go, Vector3.forward, -100, 100); return go; }
            var ik = excavator.AddComponent<Generic_IK>().With("P0", p0).With("P1", Link("P1", 0)).With("P2", Link("P2", 1))
                .With("P3", Link("P3", 2)).With("P4", Link("P4", 3)).With("excavatorParent", excavator);
            excavator.SetActive(true);

            Assert.False(ik.IsReachable(new Vector3(3.5f, 1, 0)));               // beyond the 3 m of links
            Assert.False(ik.IsReachable(new Vector3(-2, 1, 0)));                 // swing of 180 degrees is outside +-90
            float[] angles = null;
            Assert.True(ik.SetNozzlePose(new Vector3(1.5f, 1, 1.5f), 0, ref angles));
            Assert.Equal(5, angles.Length);
            Assert.Equal(-45f, angles[0], 1);
        }

        [Fact]
        public void ArmMovementControllerAppliesAngleListsToItsJoints()
        {
            var arm = SceneFields.InactiveRoot("Arm");
            var a = Joint(arm.Child("A"), Vector3.up, -45, 45);
            var b = Joint(arm.Child("B"), Vector3.right, 0, 90);
            var controller = arm.AddComponent<ArmMovementController>().With("joints", new List<JointControl> { a, b });
            arm.SetActive(true);

            Assert.False(controller.ApplyAngles(new[] { 10f }));               // too short: nothing applied
            Assert.True(controller.ApplyAngles(new[] { 30f, 120f }));
            Assert.Equal(new[] { 30f, 90f }, controller.GetCurrentAnglesArray());
            Assert.Equal(30f, a.transform.localEulerAngles.y, 3);
        }

        [Fact]
        public void AlignKeepAndHierarchyMoveFollowTheirTargets()
        {
            var root = SceneFields.InactiveRoot("Machine");
            var target = root.Child("Target", new Vector3(0, 0, 1));
            var turret = root.Child("Turret");
            turret.AddComponent<AlignRotationToTarget>().With("alignmentTargetGO", target).With("localTransformGO", root).With("localRotationAxis", Vector3.up);
            var boom = root.Child("Boom");
            var rider = new GameObject("Rider");
            rider.AddComponent<KeepRotationRelativeToTarget>().With("relativeTarget", root);
            rider.transform.SetParent(boom.transform, false);
            var mount = root.Child("Mount");
            mount.AddComponent<ObjHierarchyMove>().With("targetFixture", "Tool").With("posOffset", new Vector3(0, 0.5f, 0));
            root.SetActive(true);
            Player.Step(0.02f);

            target.transform.localPosition = new Vector3(1, 0, 0);               // a quarter turn to the right
            boom.transform.localRotation = Quaternion.Euler(0, 0, 40);
            var tool = new GameObject("Tool");
            tool.AddComponent<Fixture>();
            Player.Step(0.02f);

            Assert.Equal(90f, turret.transform.localEulerAngles.y, 2);
            Assert.True(Quaternion.Angle(Quaternion.identity, rider.transform.rotation) < 0.01f);
            Assert.Same(mount.transform, tool.transform.parent);
            Assert.Equal(new Vector3(0, 0.5f, 0), tool.transform.localPosition);

            var helper = turret.AddComponent<AlignmentHelper>();
            helper.target = tool;
            helper.Call("Align");
            Assert.True(Vector3.Angle(turret.transform.forward, tool.transform.position - turret.transform.position) < 0.01f);
        }

        [Fact]
        public void TransformControlsClampToLimitsAndTheAnimatorPingPongs()
        {
            var slide = SceneFields.InactiveRoot("Slide");
            slide.transform.localPosition = new Vector3(0, 1, 0);
            var control = slide.AddComponent<TranslationControl>().With("axis", Vector3.right);
            control.SetLimits(2, -1);
            slide.AddComponent<TransformAnimator>().With("transformControl", control).With("speed", 1f);
            slide.SetActive(true);

            control.SetValue(5);
            Assert.Equal(new Vector3(2, 1, 0), slide.transform.localPosition);
            Player.Step(0.25f);                                                  // at the upper end: turns
            Player.Step(0.25f);
            Assert.Equal(1.75f, control.GetValue(), 4);
            var hinge = new GameObject("Hinge").AddComponent<RotationControl>();
            hinge.SetAxis(Vector3.up);
            hinge.SetLimits(0, 90);
            hinge.SetValue(-30);
            Assert.Equal(0f, hinge.GetValue());
        }
    }
}
