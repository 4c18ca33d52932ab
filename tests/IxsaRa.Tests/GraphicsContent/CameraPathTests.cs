using System.Collections.Generic;
using System.Linq;
using IxsaRa.CameraExtensions;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.GraphicsContent
{
    [Collection("Engine")]
    public class CameraPathTests
    {
        readonly GameObject rig;
        readonly GameObject cameraObject;
        readonly CameraMovementController controller;

        public CameraPathTests()
        {
            Player.Reset();
            rig = new GameObject("CameraExtensions");
            controller = rig.AddComponent<CameraMovementController>();
            cameraObject = new GameObject("Main Camera");
            cameraObject.AddComponent<Camera>();
            controller.InitCameraMovement(cameraObject);
            controller.AddNewEmptyPath();
            controller.SelectPath(0);
        }

        void KeyframeAt(float x)
        {
            cameraObject.transform.position = rig.transform.position + new Vector3(x, 0, 0);
            cameraObject.transform.rotation = Quaternion.identity;
            controller.GenerateKeyframe();
        }

        static Vector3[] Points(List<Waypoints> paths) => paths[0].points.Select(p => p.position).ToArray();

        [Fact]
        public void KeyframesAreAuthoredInRigSpaceAndEdited()
        {
            // Keyframes are kept relative to the controller's GameObject.
            rig.transform.position = new Vector3(10, 0, 0);
            var counts = new List<int>();
            controller.keyframeCountChanged.AddListener(counts.Add);
            KeyframeAt(0); KeyframeAt(1); KeyframeAt(2);

            CameraPath path = controller.GeneratePath();
            Assert.Equal(new[] { 1, 2, 3 }, counts);
            Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(2, 0, 0) }, Points(path.posPoints));
            // The aim point is the focus distance (2) ahead of the camera.
            Assert.Equal(new Vector3(1, 0, 2), Points(path.aimPoints)[1]);

            // The current keyframe (the last generated) is deleted; a new one goes after the current.
            controller.DeleteCurrentKeyframe();
            Assert.Equal(2, controller.GetKeyframeCount());
            KeyframeAt(5);
            Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(5, 0, 0) }, Points(controller.GeneratePath().posPoints));

            controller.AddNewEmptyPath();
            controller.SelectPath(1);
            Assert.Equal(2, controller.GetPathCount());
            Assert.Equal(0, controller.GetKeyframeCount());
            controller.DeleteAllPaths();
            Assert.Equal(0, controller.GetPathCount());
        }

        [Fact]
        public void AKeyframeStartsANewlySelectedPathAtTheCamera()
        {
            KeyframeAt(0); KeyframeAt(1); KeyframeAt(2);
            rig.transform.position = new Vector3(10, 0, 0);
            controller.AddNewEmptyPath();
            controller.SelectPath(1);
            KeyframeAt(0);
            Player.Step(0.1f);
            Assert.Equal(1, controller.GetKeyframeCount());
            Assert.Equal(new Vector3(10, 0, 0), rig.transform.Find("posDollyCart").position);
        }

        [Fact]
        public void CameraFliesAlongKeyframesAndReportsThemInOrder()
        {
            KeyframeAt(0); KeyframeAt(1); KeyframeAt(2);
            var reached = new List<int>();
            int ends = 0, loops = 0;
            controller.keyframeReached.AddListener(reached.Add);
            controller.endReached.AddListener(() => ends++);
            controller.loopReached.AddListener(() => loops++);

            controller.SetSpeed(1f);
            controller.EnableMovementController(true);
            controller.StartMovement();
            for (int i = 0; i < 30; i++) Player.Step(0.1f);

            Assert.Equal(new[] { 0, 1, 2 }, reached);
            Assert.Equal(1, ends);
            Assert.Equal(new Vector3(2, 0, 0), cameraObject.transform.position);
            Assert.Equal(Vector3.forward, cameraObject.transform.forward);

            controller.PauseMovement();
            Assert.False(controller.IsStarted());
            controller.JumpToPrevKeyframe();
            controller.JumpToPrevKeyframe();
            Assert.Equal(new[] { 0, 1, 2, 1, 0 }, reached);

            // On a looped path the camera runs past the last keyframe back to the first.
            controller.LoopSelectedPath(true);
            controller.JumpToNextkeyframe();
            controller.JumpToNextkeyframe();
            controller.StartMovement();
            for (int i = 0; i < 15; i++) Player.Step(0.1f);
            Assert.Equal(1, loops);
            Assert.Equal(new[] { 0, 1, 2, 1, 0, 1, 2, 0 }, reached);

            Vector3 pos = Vector3.zero;
            Quaternion rot = Quaternion.identity;
            controller.GetTransformAtKeyframe(2, ref pos, ref rot);
            Assert.Equal(new Vector3(2, 0, 0), pos);

            controller.EndMovement();
            Player.Step(0.1f);
            Assert.Equal(Vector3.zero, cameraObject.transform.position);
        }

        [Fact]
        public void PathIsSavedAsJsonAndLoadedIntoAnotherController()
        {
            KeyframeAt(0); KeyframeAt(3);
            controller.LoopSelectedPath(true);
            controller.SetSpeed(0.5f);
            controller.SetName("Tour");
            string json = controller.ToJson();

            var other = new GameObject("OtherRig").AddComponent<CameraMovementController>();
            var otherCamera = new GameObject("Other Camera");
            otherCamera.AddComponent<Camera>();
            other.InitCameraMovement(otherCamera);
            other.SetCameraPath(other.FromJson(json));
            other.SelectPath(0);

            Assert.Equal("Tour", other.GetName());
            Assert.Equal(0.5f, other.GetSpeed());
            Assert.True(other.GetSelectedPathLooped());
            Assert.Equal(2, other.GetKeyframeCount());
            Assert.Equal(new[] { new Vector3(0, 0, 0), new Vector3(3, 0, 0) }, Points(other.GeneratePath().posPoints));
        }
    }
}
