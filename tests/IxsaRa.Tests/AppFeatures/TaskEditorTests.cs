/*
 * Tests the vBELTARIA task room end to end in a running app host. Each test builds the room with
 * TaskRoom, waits until the linked TaskManager reports IsReady, and then drives it through
 * NewTask, EditSelectedTask and SaveAndRunMode or through the editor panel's buttons. A target is
 * dragged by moving its parent root and then letting a few frames run, so the EditorArea triggers
 * can see it enter or leave. Backend results are polled with host.Until. They are checked either
 * on the manager's cached task data or by reading the task back through TaskDatabaseManager with
 * Stored.
 */
using System.Collections.Generic;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using vBELTARIA;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The vBELTARIA task room in the running app: the task manager linked in the room, tasks in the backend, editor zones and panels.</summary>
    [Collection("Engine")]
    public class TaskEditorTests : UiScene
    {
        /// <summary>Collision counters, the task database of the hall and the room-linked task manager (fixture "TaskManager") with its prefabs.</summary>
        static TaskManager TaskRoom(AppStartHost host)
        {
            host.EnterHall();
            BeltariaTests.AddTaskDatabase();

            // Each networked component on a prefab is passed through Offline before the prefab is
            // handed to the manager.
            var taskPrefab = Prefab("TaskPrefab");
            Offline(taskPrefab.AddComponent<TaskDataObj>());
            var targetPrefab = Prefab("TargetPrefab"); // the draggable root, the target sphere below it
            targetPrefab.AddComponent<IxsaRaRayInteractable>();
            // The sphere is parented with worldPositionStays false, so it sits at the root's
            // origin and moves with it. TaskTargetObj lives on this child, which is why the tests
            // reach the draggable root through target.transform.parent.
            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            body.transform.SetParent(targetPrefab.transform, false);
            body.transform.localScale = Vector3.one * 0.2f;
            Offline(body.AddComponent<TaskTargetObj>());

            // The object stays inactive while registrationMode, networkName, the Fixture and both
            // prefab fields are set. Unity runs a component's activation callbacks only once its
            // object is active, so SetActive(true) below is what starts the manager with
            // everything in place.
            var go = new GameObject("TaskManager");
            go.SetActive(false);
            var tasks = go.AddComponent<TaskManager>();
            tasks.registrationMode = NetworkRegistrationMode.Link;
            tasks.networkName = "TaskManager";
            go.AddComponent<Fixture>();
            // Set assigns the field named by the string; the names must match TaskManager's own
            // field names.
            Set(tasks, "taskPrefab", taskPrefab);
            Set(tasks, "targetPrefab", targetPrefab);
            go.SetActive(true);
            return tasks;
        }

        /// <summary>
        /// Builds a trigger cube with an EditorArea at the given position. The collider is made a
        /// trigger before the EditorArea is added, so targets pass through the zone instead of
        /// being pushed out.
        /// </summary>
        static EditorArea Zone(string name, Vector3 at)
        {
            var zone = GameObject.CreatePrimitive(PrimitiveType.Cube);
            zone.name = name;
            zone.transform.position = at;
            zone.GetComponent<Collider>().isTrigger = true;
            return zone.AddComponent<EditorArea>();
        }

        /// <summary>
        /// Reads a task back from the backend. The callback's error argument is ignored, so a
        /// missing task shows up as Until failing rather than as an exception.
        /// </summary>
        static TaskData Stored(AppStartHost host, string id)
        {
            TaskData saved = null;
            TaskDatabaseManager.instance.GetTask(id, (t, e) => saved = t);
            Assert.True(host.Until(() => saved != null));
            return saved;
        }

        /// <summary>
        /// Covers the whole edit cycle: the spawn zone refills, dragged-out targets get increasing
        /// groups, deletion waits for the drag to end, and saving stores only the remaining target.
        /// </summary>
        [Fact]
        public void EditorZonesSpawnTargetsGiveDraggedOutOnesTheNextGroupAndDeleteDroppedOnesAfterTheDrag()
        {
            using var host = new AppStartHost();
            var tasks = TaskRoom(host);
            var spawn = Zone("SpawnArea", new Vector3(0, 0, 3));
            var trash = Zone("DeleteArea", new Vector3(3, 0, 3));
            var editor = new GameObject("TaskEditor").AddComponent<TaskEditor>();
            Set(editor, "spawnArea", spawn.gameObject);
            Set(editor, "deleteArea", trash.gameObject);
            // The zones can only be checked once the manager is ready, because run mode is what
            // hides them.
            Assert.True(host.Until(tasks.IsReady));
            Assert.False(spawn.gameObject.activeSelf); // run mode hides the zones

            // NewTask completes asynchronously, and the active ID stays empty until the backend
            // has assigned one.
            tasks.NewTask();
            Assert.True(host.Until(() => !string.IsNullOrEmpty(tasks.GetActiveTaskID())));
            string id = tasks.GetActiveTaskID();
            // Three frames let edit mode show both zones and let the spawn zone create its first
            // target.
            tasks.EditSelectedTask();
            Frames(3);
            Assert.True(spawn.gameObject.activeSelf && trash.gameObject.activeSelf);
            Assert.Equal(1, spawn.GetObjCount()); // a fresh target waits in the spawn zone

            // Takes the target waiting in the spawn zone and moves its root out. The two frames
            // let the zone notice that the target left and spawn a replacement.
            TaskTargetObj DragOut(Vector3 to)
            {
                var target = spawn.GetObjsInArea()[0].GetComponent<TaskTargetObj>();
                target.transform.parent.position = to;
                Frames(2);
                return target;
            }
            var first = DragOut(new Vector3(-2, 0, 3));
            // A target that leaves the spawn zone is bound to the active task, takes group 0 as
            // the first one, and starts INACTIVE.
            Assert.Equal((id, 0, TaskTargetObj.State.INACTIVE), (first.GetTaskID(), first.GetOrder(), first.GetState()));
            Assert.Equal(1, spawn.GetObjCount()); // the zone refilled itself
            // The only existing group is 0, so the second target gets 0 + 1 = 1.
            var second = DragOut(new Vector3(-2, 0, 5));
            Assert.Equal(1, second.GetOrder()); // after the highest group

            // dropped into the delete zone while still held: removed only when the drag ends
            var handle = second.GetComponentInParent<IxsaRaRayInteractable>();
            // Passing true with a pointer object marks the target as held, so entering the delete
            // zone does not destroy it yet.
            handle.ActivateDragging(true, new GameObject("Pointer"), handle.transform.position);
            handle.transform.position = trash.transform.position;
            Frames(2);
            // Unity's == treats a destroyed object as null, which is how this check and the one
            // after the release detect the deletion.
            Assert.True(second != null);
            handle.ActivateDragging(false);
            Frames(2);
            Assert.True(second == null);

            // Saving leaves edit mode and stores the task. Only the first target is left, because
            // the second was deleted.
            tasks.SaveAndRunMode();
            Frames(2);
            Assert.False(spawn.gameObject.activeSelf);
            // Until polls the manager's cached copy until the backend's reply has replaced the
            // target list.
            Assert.True(host.Until(() => tasks.GetTaskData(id).data.Get().targets.Count == 1)); // the backend's reply
            var saved = Stored(host, id).targets[0];
            Assert.Equal(0, saved.order);
            // The stored position is where the first target was dropped, and its group is
            // unchanged.
            BeltariaTests.Near(new Vector3(-2, 0, 3), saved.pos);
        }
    
        [Fact]
        public void TwoNewTasksInARowAreTwoTasks()
        {
            using var host = new AppStartHost();
            var tasks = TaskRoom(host);
            Assert.True(host.Until(tasks.IsReady));
            var ids = new List<string>();
            for (int i = 0; i < 2; i++)
            {
                tasks.NewTask();
                // Until waits for an ID not seen before, so the second round cannot pass on the
                // first task's ID.
                Assert.True(host.Until(() => !string.IsNullOrEmpty(tasks.GetActiveTaskID()) && !ids.Contains(tasks.GetActiveTaskID())));
                ids.Add(tasks.GetActiveTaskID());
            }
            Assert.All(ids, id => Assert.Equal("New Task", tasks.GetTaskData(id).data.Get().name)); // the first was not overwritten
            // Each ID can also be read back from the backend, and the stored record carries the
            // same ID.
            Assert.All(ids, id => Assert.Equal(id, Stored(host, id).id));
        }

        [Fact]
        public void TargetDraggedOutWithoutAnActiveTaskIsRemoved()
        {
            using var host = new AppStartHost();
            var tasks = TaskRoom(host);
            var spawn = Zone("SpawnArea", new Vector3(0, 0, 3));
            var editor = new GameObject("TaskEditor").AddComponent<TaskEditor>();
            Set(editor, "spawnArea", spawn.gameObject);
            Assert.True(host.Until(tasks.IsReady));
            // Edit mode still opens the zones and spawns a target even though no task is active.
            tasks.EditSelectedTask(); // nothing selected
            Frames(3);
            var target = spawn.GetObjsInArea()[0].GetComponent<TaskTargetObj>();
            target.transform.parent.position = new Vector3(-2, 0, 3);
            Frames(2);
            // A target leaving the spawn zone with no active task has nothing to join, so it is
            // destroyed.
            Assert.True(target == null);
            Assert.Equal(1, spawn.GetObjCount()); // the zone refilled itself
        }

        [Fact]
        public void TaskPanelsShowProgressTimerAndCollisionsOneButtonPerTaskAndTheButtonsOfEachMode()
        {
            using var host = new AppStartHost();
            var tasks = TaskRoom(host);
            var panel = Node("TaskPanel");
            // The panel stays inactive until every field below is wired, so TaskManagerUI starts
            // with all of its references set.
            panel.SetActive(false);
            panel.AddComponent<AudioSource>();
            var ui = panel.AddComponent<TaskManagerUI>();
            var progress = Node("Progress").AddComponent<TextMeshProUGUI>();
            var timer = Node("Timer").AddComponent<TextMeshProUGUI>();
            var hits = Node("Collisions").AddComponent<TextMeshProUGUI>();
            var critical = Node("Critical").AddComponent<TextMeshProUGUI>();
            var list = Node("TaskList");
            // The task list creates one of these per task. UIButton is added after the label child
            // exists, and GetText later reads that label.
            var buttonPrefab = Prefab("TaskButton");
            buttonPrefab.AddComponent<Image>();
            buttonPrefab.AddComponent<Button>();
            Node("Label", buttonPrefab.transform).AddComponent<TextMeshProUGUI>();
            buttonPrefab.AddComponent<UIButton>();
            Set(ui, "taskProgressText", progress);
            Set(ui, "taskTimer", timer);
            Set(ui, "numberOfCollisionsText", hits);
            Set(ui, "numberOfCriticalCollisionsText", critical);
            Set(ui, "buttonPrefab", buttonPrefab);
            Set(ui, "buttonScrollviewContent", list);
            // collisionControl is a public field, so it is assigned directly rather than through
            // Set.
            ui.collisionControl = CollisionControl.instance;
            panel.SetActive(true);

            var editorPanel = Node("TaskEditorPanel");
            editorPanel.SetActive(false);
            var editorUi = editorPanel.AddComponent<TaskEditorUI>();
            var buttons = new Dictionary<string, Button>();
            // Each of the seven buttons is created under the editor panel and recorded in the
            // dictionary under its field name. It is also assigned to the editorUi field of that
            // same name.
            foreach (var b in new[] { "newTaskButton", "editTaskButton", "cancelEditButton", "saveEditButton", "initDeleteButton", "deleteButton", "cancelDeleteButton" })
                Set(editorUi, b, buttons[b] = Node(b, editorPanel.transform).AddComponent<Button>());
            var nameField = Node("TaskName", editorPanel.transform).AddComponent<TMP_InputField>();
            Set(editorUi, "taskNameInput", nameField);
            Set(editorUi, "taskList", list);
            Set(editorUi, "collisionPanel", critical.gameObject);
            editorPanel.SetActive(true);
            Assert.True(host.Until(tasks.IsReady));
            // True only when every named button's object is active.
            bool Shown(params string[] names) => System.Array.TrueForAll(names, n => buttons[n].gameObject.activeSelf);

            // Creating a task adds one list button labelled "New Task". With no targets and no
            // run, progress shows 0/0 and the timer shows 0:0.
            buttons["newTaskButton"].onClick.Invoke();
            Assert.True(host.Until(() => list.transform.childCount == 1));
            var taskButton = list.transform.GetChild(0).GetComponent<UIButton>();
            Assert.Equal("New Task", taskButton.GetText());
            Assert.Equal(("0/0", "0:0"), (progress.text, timer.text));
            Assert.True(buttons["editTaskButton"].interactable); // a task is selected

            buttons["editTaskButton"].onClick.Invoke();
            Frames(2);
            Assert.True(Shown("saveEditButton", "cancelEditButton") && nameField.gameObject.activeSelf);
            // While editing, the new-task button and the task list are hidden, and editing cannot
            // be started again.
            Assert.False(buttons["newTaskButton"].gameObject.activeSelf || list.activeSelf || buttons["editTaskButton"].interactable);
            nameField.text = "Pit B";
            buttons["saveEditButton"].onClick.Invoke();
            Assert.True(host.Until(() => taskButton.GetText() == "Pit B"));
            // Saving the name relabels the list button and returns the panel to its normal buttons
            // and list.
            Assert.True(Shown("newTaskButton", "editTaskButton", "initDeleteButton") && list.activeSelf);

            // 125500 ms is 125.5 s, which is 2 minutes and 5.5 seconds. The timer shows whole
            // minutes and whole seconds as "2:5", with no zero padding.
            tasks.timerChanged.Invoke(125500); // the running stopwatch, in ms
            Assert.Equal("2:5", timer.text);
            CollisionControl.instance.criticalCollisionCounterChanged.Invoke(2); // the room's counters
            CollisionControl.instance.totalCollisionCounterChanged.Invoke(7);
            Assert.Equal(("2", "5"), (critical.text, hits.text)); // non-critical = total - critical

            buttons["initDeleteButton"].onClick.Invoke(); // delete asks for confirmation first
            // While the confirmation is open, a new task cannot be created.
            Assert.True(Shown("deleteButton", "cancelDeleteButton") && !buttons["newTaskButton"].interactable);
            buttons["deleteButton"].onClick.Invoke();
            // Confirming removes the task, so its list button goes away and the normal buttons
            // come back.
            Assert.True(host.Until(() => list.transform.childCount == 0));
            Assert.True(buttons["newTaskButton"].interactable && !buttons["deleteButton"].gameObject.activeSelf);
        }
    }
}
