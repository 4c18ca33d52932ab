/*
 * Exercises dragging in a ToolRig app host. The hall settings declare Box1 as draggable with
 * target pose Slot1; the content-loaded event gives the matching scene object a DragHandle, and
 * rig.Drag moves it with the ray pointer. The tests cover docking into the slot and leaving it,
 * the dragged box moving on a second client that links it by name, a visualization wire keeping
 * its dragged place after the scene is left and entered again, and a POI change ending a running
 * drag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using IxsaRa.Core;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.Tools
{
    [Collection("Engine")]
    public class DraggingTests
    {
        /// <summary>
        /// Slot1 sits at (1, 1.6, 5), and Box1 may dock only into pose 1.
        /// </summary>
        static void Dragging(JsonObject hall) => hall["draggingSettings"] = JsonNode.Parse(
            "{\"draggableObjects\":[{\"objectId\":\"Box1\",\"maxTransDelta\":0.3,\"maxRotDelta\":45,\"targetPoseIDs\":[1],\"useRalbeTorInteractable\":true}]," +
            "\"targetPoses\":[{\"id\":1,\"name\":\"Slot1\",\"pos\":{\"x\":1,\"y\":1.6,\"z\":5},\"rot\":{\"x\":0,\"y\":0,\"z\":0},\"scale\":{\"x\":1,\"y\":1,\"z\":1}}]}");

        static GameObject Box(ToolRig rig)
        {
            var box = new GameObject("Box1");
            // The box starts at x -1, two units to the left of the slot.
            box.transform.position = new Vector3(-1, 1.6f, 5);
            box.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            box.AddComponent<global::TelneMex.Fixture>();
            // Raising the loaded event with the box makes the dragging setup find it by name, and
            // the wait holds until its DragHandle exists.
            NexusLoaderManager.instance.loader.onAllLoaded.Invoke(new List<GameObject> { box }); // the scene content has loaded
            Assert.True(rig.Host.Until(() => box.GetComponent<DragHandle>() != null, 200));
            rig.Step(10);
            return box;
        }

        [Fact]
        public void ABoxDraggedWithTheRayPointerDocksIntoTheNearSlot()
        {
            using var rig = new ToolRig(Dragging);
            var box = Box(rig);

            // The drop at x 0.9 is 0.1 from the slot, so the box snaps to the slot's position and
            // becomes its child.
            rig.Drag(box.transform.position, new Vector3(0.9f, 1.6f, 5), frames: 5);
            Assert.True(rig.Host.Until(() => Vector3.Distance(box.transform.position, new Vector3(1, 1.6f, 5)) < 1e-3f, 200));
            var slot = Object.FindObjectsOfType<NetworkDockingSlot>().Single();
            Assert.Same(slot.transform, box.transform.parent);
            Assert.Equal("Box1", slot.GetDockedObjectId());

            // dragged out of reach: it stays where it was dropped and the slot is free again
            rig.Drag(box.transform.position, new Vector3(-1, 1.6f, 5), frames: 5);
            // The drop at x -1 is two units from the slot; it leaves the slot, and its docked id
            // becomes an empty string.
            Assert.True(Vector3.Distance(box.transform.position, new Vector3(-1, 1.6f, 5)) < 0.2f);
            Assert.Equal("", slot.GetDockedObjectId());
        }
        [Fact]
        public void ASceneObjectDraggedHereMovesOnTheOtherUsersClient()
        {
            using var rig = new ToolRig(Dragging);
            var box = Box(rig);
            // the other user's scene holds the same object, linked by its name
            var other = AppStart.SceneSessionTests.SecondClient(rig.Host, rig.Host.Scene);
            var theirs = global::TelneMex.NetworkObject.AddNetworkObjectComponent<NetworkVisualObject>(new GameObject("Box1"),
                global::TelneMex.NetworkRegistrationMode.Link, global::TelneMex.PersistenceLevel.Session, "Box1", other);
            Assert.True(rig.Host.Until(theirs.IsReady));

            // The drop at y 2.4 lies 0.8 above the slot.
            rig.Drag(box.transform.position, new Vector3(-1, 2.4f, 5), frames: 5); // out of the slot's reach
            Assert.True(box.transform.position.y > 2f);
            Assert.True(rig.Host.Until(() => Vector3.Distance(theirs.transform.position, box.transform.position) < 1e-3f));
        }
        [Fact]
        public void TheFbgsWireDraggedByItsHandleIsThereAgainWhenTheSceneIsEnteredAgain()
        {
            using var rig = new ToolRig(hall => hall["visualizationObjectSettings"] = JsonNode.Parse("{\"visualizationObjects\":[{\"visualizationType\":\"FBGSWire\",\"name\":\"Wire\","
                + "\"pos\":{\"x\":-1,\"y\":1.6,\"z\":5},\"handleScale\":0.3,\"url\":\"ws://127.0.0.1:1/fbgs\"}]}"), yard: true);
            Transform Wire() => VisualizationObjectManager.instance.transform.Find("FBGS/Wire");
            rig.Drag(Wire().position, new Vector3(1, 2, 5), frames: 5);
            Vector3 dropped = Wire().position;
            Assert.True(Vector3.Distance(dropped, new Vector3(1, 2, 5)) < 0.2f);

            var scenes = rig.Host.Scene.SceneManager;
            // Switching to the yard unloads the wire, and it is built again when the hall is
            // entered; the check is that it comes back at the dropped position.
            scenes.SetActiveSceneID(AppStart.AppStartHost.YardId);
            Assert.True(rig.Host.Until(() => rig.Host.SceneLoaded() && Wire() == null));
            System.Threading.Thread.Sleep(600); // past the ownership debounce
            scenes.SetActiveSceneID(AppStart.AppStartHost.HallId);
            Assert.True(rig.Host.Until(() => rig.Host.SceneLoaded() && Wire() != null));
            Assert.True(Vector3.Distance(dropped, Wire().position) < 1e-3f);
        }

        [Fact]
        public void AChangeOfTheActivePoiEndsARunningDrag()
        {
            using var rig = new ToolRig(Dragging);
            var box = Box(rig);
            // The button stays pressed so that the drag is still running when the POI changes.
            rig.PointAt(box.transform.position); rig.Action("MouseButtonLeft").Press(); rig.Step(2);
            Assert.True(box.GetComponent<DragHandle>().IsDragged());

            // Any new active POI ends the drag and clears the ray pointer's action flag.
            ApplicationManager.instance.activePOIChangedEvent.Invoke(new IxsaRa.POI.POI());
            Assert.False(box.GetComponent<DragHandle>().IsDragged());
            Assert.False(rig.Tool<RayPointerTool>().actionFlag);
        }
    }
}
