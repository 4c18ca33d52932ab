using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using IxsaRa.Core;
using IxsaRa.Example;
using IxsaRa.Tests.Tools;
using IxsaRa.UI;
using TelneMex;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The creation and edit tools of an editable hall, registered by their initializers on the scene's interaction setup.</summary>
    [Collection("Engine")]
    public class AnnotationToolTests
    {
        /// <summary>The program start in the hall, made editable; the annotation and edit tools are registered with the others.</summary>
        static ToolRig Editable() => new ToolRig(hall => hall["editable"] = true);

        /// <summary>A fixture wall 5 m in front of the camera, facing it.</summary>
        static GameObject FixtureWall(ToolRig rig)
        {
            Transform cam = rig.Camera.transform;
            var wall = rig.Wall(cam.position + cam.forward * 5.05f, new Vector3(20, 20, 0.1f));
            wall.transform.rotation = cam.rotation;
            wall.AddComponent<Fixture>();
            return wall;
        }

        /// <summary>Left button held over p past the tools' 0.5 s hold, until the backend has stored what it created, then released.</summary>
        static UIAnnotation Hold(ToolRig rig, Vector3 p)
        {
            rig.PointAt(p);
            rig.Action("MouseButtonLeft").Press();
            rig.Step(36);
            var created = Object.FindObjectsOfType<UIAnnotation>().Single();
            Assert.True(rig.Host.Until(() => created.GetAnnotationID() > 0, 600));
            rig.Action("MouseButtonLeft").Release();
            rig.Step(2);
            return created;
        }

        [Fact]
        public void HoldingOnAFixtureCreatesALabelAnnotationStoredByTheBackend()
        {
            using var rig = Editable();
            var wall = FixtureWall(rig);
            rig.Select<CreateAnnotationTool>();

            var label = (UILabelAnnotation)Hold(rig, wall.transform.position);
            Assert.Equal("Wall", label.GetParentGameObject());
            Assert.Same(wall.transform, label.transform.parent.parent); // in its ScaleCompensation under the fixture
            // 1 cm in front of the hit surface (5 cm in front of the wall's centre), facing into it
            Assert.Equal(0.06f, Vector3.Dot(wall.transform.position - label.transform.position, wall.transform.forward), 3);
            Assert.True(Quaternion.Angle(wall.transform.rotation, label.transform.rotation) < 1f);
        }

        [Fact]
        public void HoldingOnAnObjectOutsideAnyFixtureCreatesNoLabel()
        {
            using var rig = Editable();
            Transform cam = rig.Camera.transform;
            var wall = rig.Wall(cam.position + cam.forward * 5f, new Vector3(2, 2, 2));
            rig.Select<CreateAnnotationTool>();

            rig.PointAt(wall.transform.position);
            rig.Action("MouseButtonLeft").Press();
            rig.Step(40);
            rig.Action("MouseButtonLeft").Release();
            rig.Step(2);
            Assert.Empty(Object.FindObjectsOfType<UIAnnotation>());
        }

        [Fact]
        public void HoldingOnAFixtureCreatesAContentFrameAndReleasingSavesIt()
        {
            using var rig = Editable();
            var wall = FixtureWall(rig);
            var log = new List<string>();
            Application.LogCallback record = (text, stack, type) => log.Add(text);
            Application.logMessageReceived += record;
            rig.Select<CreateContentFrameTool>();

            var frame = Hold(rig, wall.transform.position);
            Assert.Equal("UIContentFrameAnnotation" + frame.GetAnnotationID(), frame.name); // UIContentFrame names itself by its id
            Assert.Same(wall.transform, frame.transform.parent.parent);
            // releasing ends the creation: the frame's record is saved again through the backend
            Assert.True(rig.Host.Until(() => log.Contains("ContentFrame save system: content frame annotation json is updated" + frame.GetAnnotationID()), 600));
            Application.logMessageReceived -= record;
        }

        [Fact]
        public void ClickingAnEditableObjectWithTheEditToolOpensItsEditor()
        {
            using var rig = Editable();
            Transform cam = rig.Camera.transform;
            var wall = rig.Wall(cam.position + cam.forward * 5f, new Vector3(2, 2, 2));
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var editorPrefab = new GameObject("WallEditor");
            editorPrefab.transform.SetParent(prefabs.transform);
            editorPrefab.AddComponent<ObjectDataTarget>().targetUpdated = new UnityEvent<PropertyObject>();
            var editable = wall.AddComponent<EditableBehaviour>();
            editable.EditorPrefab = editorPrefab;
            editable.targetUpdatedEvent = new UnityEvent<PropertyObject>();
            rig.Select<EditTool>();

            rig.PointAt(wall.transform.position);
            rig.Action("MouseButtonLeft").Press();
            rig.Step(3);
            rig.Action("MouseButtonLeft").Release();
            rig.Step(2);
            Assert.NotNull(wall.transform.Find("WallEditor(Clone)"));
        }
    }
}
