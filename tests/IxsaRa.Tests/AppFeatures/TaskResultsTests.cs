/*
 * Tests the task results board and the editor panel's visibility in the hall. The board test wires
 * the collision control, a task database bound to the hall ID, a task manager and a TaskResultsUI,
 * each kept inactive until set up. It stores a task with three results through the backend,
 * imports and selects it, and checks the rows, the highlight and the hiding in edit mode. It
 * finishes by deleting the task and confirming that reading it back fails. The other test toggles
 * hand tracking on the local user's viewing setup and watches the editor panel.
 */
using System.Linq;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.Behavior;
using IxsaRa.Tests.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using vBELTARIA;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The task results board of the vBELTARIA scene, in the hall the app entered, with the tasks in the backend.</summary>
    [Collection("Engine")]
    public class TaskResultsTests : UiScene
    {
        /// <summary>
        /// Builds the row prefab. Score is the first child label and Name the second, and the row
        /// checks read them in that order as r[0] and r[1].
        /// </summary>
        static GameObject Entry()
        {
            GameObject entry = Prefab("ScoreEntry");
            entry.AddComponent<Image>();
            entry.AddComponent<TaskResultEntry>().With("scoreText", Node("Score", entry.transform).AddComponent<TextMeshProUGUI>())
                .With("nameText", Node("Name", entry.transform).AddComponent<TextMeshProUGUI>()).With("highlightColor", Color.green).With("normaleColor", Color.white);
            return entry;
        }

        [Fact]
        public void BoardListsTheTopScoresInSecondsAndHighlightsTheNewestRun()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            var collisions = new GameObject("CollisionControl");
            collisions.SetActive(false);
            Offline(collisions.AddComponent<CollisionControl>());
            collisions.SetActive(true);
            GameObject db = SceneFields.InactiveRoot("TaskDatabase");
            db.AddComponent<TaskDatabaseManager>().With("taskSceneID", AppStartHost.HallId);
            db.SetActive(true);
            GameObject managerGO = SceneFields.InactiveRoot("TaskManager");
            var tasks = Offline(managerGO.AddComponent<TaskManager>());
            managerGO.AddComponent<Fixture>().name = "TaskManager";
            GameObject taskPrefab = Prefab("TaskPrefab");
            Offline(taskPrefab.AddComponent<TaskDataObj>());
            Set(tasks, "taskPrefab", taskPrefab);
            managerGO.SetActive(true);

            GameObject board = SceneFields.InactiveRoot("TaskResults");
            var canvas = board.AddComponent<Canvas>();
            var title = board.Child("Title").AddComponent<TextMeshProUGUI>();
            var list = Node("Entries", board.transform).GetComponent<RectTransform>();
            // highScoreLength is 2, and entries are listed in this object's RectTransform child,
            // which the assertions read back.
            board.AddComponent<TaskResultsUI>().With("highScoreLength", 2).With("canvas", canvas).With("taskNameText", title)
                .With("entriesList", list).With("scoreEntry", Entry());
            board.SetActive(true);
            Frames(2);
            // While no task is active, the board is kept hidden by disabling its canvas.
            Assert.False(canvas.enabled); // no task yet

            // kept best first; the newest run is the slowest, beyond the top 2
            var stored = new TaskData { name = "Pit B" };
            stored.results.Add(new TaskResult { userAlias = "Ada", time = 12345, totalCollisions = 1, date = "05/01/2026 10:00:00" });
            stored.results.Add(new TaskResult { userAlias = "Bo", time = 20000, criticalCollisions = 2, totalCollisions = 2, date = "05/02/2026 10:00:00" });
            stored.results.Add(new TaskResult { userAlias = "Cy", time = 31000, date = "05/03/2026 09:00:00" });
            TaskData added = null;
            TaskDatabaseManager.instance.AddTask(stored, (t, e) => added = t);
            // The backend calls get the larger wait bound of 300.
            Assert.True(host.Until(() => added != null, 300));
            // The manager learns about the stored task only by importing it, and Until waits for
            // that import to finish.
            tasks.ImportFromDatabase();
            Assert.True(host.Until(() => tasks.GetAvailableTasks().Count == 1, 300));
            tasks.SetActiveTaskID(added.id);
            Frames(2);

            Assert.True(canvas.enabled);
            Assert.Equal("Pit B", title.text);
            var rows = list.GetComponentsInChildren<TaskResultEntry>().Select(r => r.GetComponentsInChildren<TextMeshProUGUI>()).ToList();
            // Rows are best time first. The third row is still listed even with highScoreLength 2,
            // because it is the newest run.
            Assert.Equal(new[] { "12.34 s|Ada", "20.01 s|Bo", "31 s|Cy" }, rows.Select(r => r[0].text + "|" + r[1].text));
            // Only the newest run's row takes the green highlight colour; the others keep the
            // normal colour.
            Assert.Equal(new[] { Color.white, Color.white, Color.green }, list.GetComponentsInChildren<Image>().Select(i => i.color));

            // Switching to edit mode hides the board right away, without waiting a frame.
            tasks.SetTaskMode(TaskManager.TaskMode.EDIT); // hidden while editing
            Assert.False(canvas.enabled);

            string deleted = null;
            // The callback stores either the error or "ok", so either outcome ends the wait.
            TaskDatabaseManager.instance.DeleteTask(added.id, (id, e) => deleted = e ?? "ok");
            Assert.True(host.Until(() => deleted != null, 300));
            string error = null;
            // Reading the deleted task must end in an error rather than "found".
            TaskDatabaseManager.instance.GetTask(added.id, (t, e) => error = e ?? "found");
            Assert.True(host.Until(() => error != null, 300));
            Assert.NotEqual("found", error);
        }

        [Fact]
        public void TaskEditorPanelHidesWhileTheUsersHandIsTracked()
        {
            using var host = new AppStartHost();
            host.EnterHall();
            // The tracking events component sits on the viewing setup, where TaskEditorVisability
            // watches it.
            var hand = IxsaRa.Core.UserManager.instance.GetLocalUser().GetViewingSetup().gameObject.AddComponent<UnityEngine.XR.Hands.XRHandTrackingEvents>();
            GameObject panel = new GameObject("TaskEditorPanel");
            new GameObject("TaskEditor").AddComponent<TaskEditorVisability>().TaskEditorPanel = panel;
            Frames(2);
            // The panel stays shown while no hand is tracked and hides within a frame once one is.
            Assert.True(panel.activeSelf);
            hand.SetTracked(true);
            Frames(1);
            Assert.False(panel.activeSelf);
            hand.SetTracked(false);
            Frames(1);
            Assert.True(panel.activeSelf);
        }
    }
}
