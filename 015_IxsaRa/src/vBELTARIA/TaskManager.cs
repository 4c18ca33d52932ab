/*
 * Coordinates task runs in a networked scene: it keeps the task objects loaded from the task
 * database, the selected task and the spawned target objects, and shares the active id, counters,
 * active group, timer and mode as named network properties. Selecting an id goes through
 * ApplyActiveTaskID into LoadTask, which spawns targets at stored positions and resets the
 * counters. TryTargetCollect then disables ACTIVE targets, moves on to the next group, and starts
 * and stops the timer. Collecting the last target raises taskFinishedEvent, whose listener
 * CalculateTaskResult appends a scored result and saves the task. Most changing calls first take
 * ownership of this object and return when that fails.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Debug = UnityEngine.Debug;

using TelneMex;

using IxsaRa.Database;
using IxsaRa.Core;


namespace vBELTARIA
{
    public class TaskManager : NetworkObject
    {
        public enum TaskMode
        {
            RUN = 0,
            EDIT = 1
        }

        /// <summary>
        /// The first instance to wake becomes the shared instance; later instances leave it
        /// unchanged.
        /// </summary>
        public static TaskManager instance;

        #region TaskVars
        /// <summary>
        /// Task objects registered through RegisterTaskObj, kept sorted by name; GetTaskData
        /// searches it linearly by id.
        /// </summary>
        private List<TaskDataObj> avaiableTasks = new List<TaskDataObj>();

        private NetworkProperty<string> activeTaskID;
        /// <summary>
        /// Local reference resolved from activeTaskID; null when no task is selected and after the
        /// selected task is deleted.
        /// </summary>
        private TaskDataObj activeTaskData;

        [SerializeField]
        private GameObject taskPrefab;

        /// <summary>
        /// Root objects of spawned targets, added through AddTargetObj by each TaskTargetObj and
        /// removed in RemoveTargetObj; it can hold targets of several tasks until
        /// CleanupTaskTargetObjs runs.
        /// </summary>
        private List<GameObject> taskTargetObjs = new List<GameObject>();
        [SerializeField]
        private GameObject targetPrefab;

        [SerializeField]
        private Transform taskOffset;
        [SerializeField]
        private ArmController armController;
        #endregion

        #region TargetVars
        private NetworkProperty<int> targetsCollected;
        private NetworkProperty<int> targetsInTask;
        /// <summary>
        /// Order value of the targets that may be collected now; ApplyActiveTargetGroup activates
        /// INACTIVE targets with this group.
        /// </summary>
        private NetworkProperty<int> activeTargetGroup;
        #endregion

        #region TimerVars
        private NetworkProperty<TaskMode> taskMode;
        /// <summary>
        /// Milliseconds read from stopWatch by UpdateTimer; this becomes the final time when the
        /// last target is collected.
        /// </summary>
        private int localTimer = 0;
        /// <summary>
        /// A negative value makes ApplyTimer start the stopwatch; any other value is a stopped time
        /// in milliseconds.
        /// </summary>
        private NetworkProperty<int> taskTimer;
        /// <summary>
        /// Handle of the running UpdateTimer coroutine, kept so ApplyTimer can stop it.
        /// </summary>
        private IEnumerator timerUpdate;
        private Stopwatch stopWatch = new Stopwatch();
        #endregion

        #region EventVars
        public UnityEvent activeTaskChangedEvent = new UnityEvent();
        public UnityEvent taskFinishedEvent = new UnityEvent();
        public UnityEvent taskResetEvent = new UnityEvent();
        public UnityEvent taskCleanupEvent = new UnityEvent();
        public UnityEvent availableTasksChangedEvent = new UnityEvent();
        public UnityEvent<int> targetsCollectedChanged = new UnityEvent<int>();
        public UnityEvent<int> targetsInTaskChanged = new UnityEvent<int>();
        public UnityEvent<int> timerChanged = new UnityEvent<int>();
        public UnityEvent<TaskMode> taskModeChanged = new UnityEvent<TaskMode>();
        #endregion

        protected override void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }

            // Each property is built with its Apply callback and registered under a fixed key
            // before base.Awake runs.
            activeTaskID = new NetworkProperty<string>(ApplyActiveTaskID);

            targetsCollected = new NetworkProperty<int>(ApplyTargetsCollected);
            targetsInTask = new NetworkProperty<int>(ApplyTargetsInTask);
            activeTargetGroup = new NetworkProperty<int>(ApplyActiveTargetGroup);

            taskTimer = new NetworkProperty<int>(ApplyTimer);

            taskMode = new NetworkProperty<TaskMode>(ApplyTaskMode);

            AddProperty("activeTaskID", activeTaskID);
            AddProperty("targetsCollected", targetsCollected);
            AddProperty("targetsInTask", targetsInTask);
            AddProperty("activeTargetGroup", activeTargetGroup);
            AddProperty("taskTimer", taskTimer);
            AddProperty("taskMode", taskMode);

            base.Awake();
        }

        protected override void Start()
        {
            base.Start();

            // The listener is added before the local ApplyTaskMode call below, so OnModeChange
            // sees the starting RUN mode and turns off dragging and order text on targets already
            // registered.
            taskModeChanged.AddListener(OnModeChange);
            // Every finish triggers the listener, but CalculateTaskResult returns unless this
            // client owns the manager.
            taskFinishedEvent.AddListener(CalculateTaskResult);

            //initial mode
            ApplyTaskMode(TaskMode.RUN);
        }

        /// <summary>
        /// The request is asynchronous; the list arrives later in GetTasksFromDB.
        /// </summary>
        public void ImportFromDatabase()
        {
            TaskDatabaseManager.instance.GetTaskList(GetTasksFromDB);
        }

        private void GetTasksFromDB(ThingList<TaskData> tasks, string message)
        {
            // A non-blank message marks a failed load and nothing is created.
            if (!string.IsNullOrWhiteSpace(message))
            {
                Debug.LogError("Error loading tasks " + message);
                return;
            }

            InitTaskObjs(tasks);
        }


        #region TaskObj-Functions

        /// <summary>
        /// Creates a task object only for ids not registered yet, so a repeated import adds no
        /// duplicates. The current active id is applied again afterwards, because an id received
        /// before the list was loaded could not be resolved at that time.
        /// </summary>
        private void InitTaskObjs(ThingList<TaskData> tasks)
        {
            foreach (TaskData data in tasks.list)
            {
                if (GetTaskData(data.id) == null)
                {
                    GenerateTaskDataObj(data);
                }
            }

            if (!string.IsNullOrWhiteSpace(activeTaskID.Get()))
            {
                ApplyActiveTaskID(activeTaskID.Get());
            }
        }


        /// <summary>
        /// Needs ownership of both the manager and the active task object; the edited TaskData is
        /// written back through data.Set.
        /// </summary>
        public void UpdateActiveTaskName(string newName)
        {
            if (!TakeOwnership()) { return; }

            if (!activeTaskData.TakeOwnership()) { return; }

            TaskData data = activeTaskData.data.Get();
            data.name = newName;
            activeTaskData.data.Set(data);
        }

        /// <summary>
        /// Builds a result from collision counts (zero when no CollisionControl exists), the final
        /// timer value in milliseconds, the local user and the current UTC time as
        /// invariant-culture text.
        /// </summary>
        private void CalculateTaskResult()
        {
            if (!IsOwnedByMe()) { return; }

            int totalCollisions = 0;
            int criticalCollisions = 0;

            if (CollisionControl.instance != null)
            {
                criticalCollisions = CollisionControl.instance.GetCriticalCollisionCount();
                totalCollisions = CollisionControl.instance.GetTotalCollisionCount();
            }
            TaskResult result = new TaskResult();
            result.totalCollisions = totalCollisions;
            result.criticalCollisions = criticalCollisions;
            result.time = taskTimer.Get();
            User localUser = UserManager.instance.GetLocalUser();
            result.userAlias = localUser.GetUserAlias();
            result.userName = localUser.GetUserName();
            result.date = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);

            UpdateActiveTaskResults(result);
        }

        /// <summary>
        /// Results are sorted ascending by CalculateTaskScore, so the lowest score comes first; the
        /// whole task is then saved and reselected.
        /// </summary>
        private void UpdateActiveTaskResults(TaskResult newResult)
        {
            if (!TakeOwnership()) { return; }

            if (!activeTaskData.TakeOwnership()) { return; }

            TaskData data = activeTaskData.data.Get();
            data.results.Add(newResult);
            data.results.Sort((a, b) => CalculateTaskScore(a).CompareTo(CalculateTaskScore(b)));
            SaveTask(data, true);
        }

        /// <summary>
        /// Score is time in milliseconds plus 1 per non-critical and 5 per critical collision;
        /// lower is better. Example: time 8000, totalCollisions 4, criticalCollisions 1 gives 8000
        /// + 1*3 + 5*1 = 8008.
        /// </summary>
        public int CalculateTaskScore(TaskResult result)
        {
            int collisionMultiplier = 5;
            int timeMultiplier = 1;
            return result.time + (timeMultiplier * (result.totalCollisions - result.criticalCollisions)) + (collisionMultiplier * result.criticalCollisions);
        }

        /// <summary>
        /// Called with data returned by the database. For the active id the existing object's data
        /// is overwritten; any other id gets a new task object. With selectTask the id is then made
        /// active.
        /// </summary>
        public void UpdateTaskDataObj(TaskData data, bool selectTask = true)
        {
            if (!TakeOwnership()) { return; }

            if (data.id == activeTaskID.Get())
            {
                activeTaskData.data.Set(data);
            }
            else
            {
                GenerateTaskDataObj(data);
            }

            if (selectTask)
            {
                activeTaskID.Set(data.id);
            }
        }

        /// <summary>
        /// Only instantiates taskPrefab and fills its data; nothing here adds it to avaiableTasks,
        /// and RegisterTaskObj handles duplicates by id.
        /// </summary>
        private void GenerateTaskDataObj(TaskData data)
        {
            TaskDataObj currentTask = Instantiate(taskPrefab).GetComponent<TaskDataObj>();
            currentTask.data.Set(data);
        }

        /// <summary>
        /// Snapshot of the active task for saving: id and name come from the registered task
        /// object, and each spawned target tagged with that id adds its local position and order.
        /// </summary>
        private TaskData GenerateTaskData()
        {
            TaskData tData = new TaskData();
            tData.id = activeTaskID.Get();
            tData.name = GetTaskData(activeTaskID.Get()).data.Get().name;

            List<TaskTargetData> targets = new List<TaskTargetData>();

            foreach (GameObject target in taskTargetObjs)
            {
                //Check if target exist in current task
                if (target.GetComponentInChildren<TaskTargetObj>().GetTaskID() != tData.id)
                {
                    continue;
                }

                TaskTargetData targetData = new TaskTargetData();
                targetData.pos = target.transform.localPosition;
                targetData.order = target.GetComponentInChildren<TaskTargetObj>().GetOrder();
                targets.Add(targetData);
            }

            tData.targets = targets;

            return tData;
        }

        [ContextMenu("Edit Mode")]
        private void EditMode()
        {
            SetTaskMode(TaskMode.EDIT);
        }

        [ContextMenu("Run Mode")]
        private void RunMode()
        {
            SetTaskMode(TaskMode.RUN);
        }

        /// <summary>
        /// RunMode runs first, then the targets are saved as they stand in the scene.
        /// </summary>
        public void SaveAndRunMode()
        {
            //check owner
            if (!TakeOwnership())
            {
                return;
            }

            RunMode();
            SaveCurrentTask();
        }

        public void ResetAndRunMode()
        {
            //check owner
            if (!TakeOwnership())
            {
                return;
            }

            RunMode();
            // An empty id destroys every target whose task id is not empty; LoadTask then respawns
            // from stored data, which drops unsaved edits.
            CleanupTaskTargetObjs("");
            LoadTask(activeTaskData);
        }

        public void NewTask()
        {
            //check owner
            if (!TakeOwnership())
            {
                return;
            }

            // A new task cannot be created while a task is being edited.
            if (taskMode.Get() == TaskMode.EDIT)
            {
                return;
            }

            CreateNewTask();
        }

        public void EditSelectedTask()
        {
            //check owner
            if (!TakeOwnership())
            {
                return;
            }

            EditMode();
        }

        /// <summary>
        /// The database delete is asynchronous, but the target count shown is set to zero at once.
        /// </summary>
        public void DelteAndRunMode()
        {
            //check owner
            if (!TakeOwnership())
            {
                return;
            }

            RunMode();
            DeleteSelectedTask();
            SetTargetsInTask(0);
        }

        [ContextMenu("Delete Task")]
        private void DeleteSelectedTask()
        {
            if (activeTaskData == null) { return; }

            TaskDataObj taskObj = activeTaskData;
            DeleteTask(taskObj.data.Get().id);
        }

        #endregion


        #region DB-Handling

        /// <summary>
        /// Rebuilds the task from the scene targets and saves it; on success it is selected again.
        /// </summary>
        private void SaveCurrentTask()
        {
            TaskData data = GenerateTaskData();
            SaveTask(data, true);
        }

        /// <summary>
        /// On success the task returned by the database replaces the local data through
        /// UpdateTaskDataObj; an error is only logged.
        /// </summary>
        private void SaveTask(TaskData data, bool selectTask = true)
        {
            TaskDatabaseManager.instance.UpdateTask(data.id, data, (updatedTask, error) => {
                if (error != null)
                {
                    Debug.Log("Error updating task: " + error);
                    return;
                }

                UpdateTaskDataObj(updatedTask, selectTask);
            });
        }

        /// <summary>
        /// The database assigns the id; the returned task is created locally and selected.
        /// </summary>
        private void CreateNewTask()
        {
            TaskData data = new TaskData();
            data.name = "New Task";

            TaskDatabaseManager.instance.AddTask(data, (newTask, error) =>
            {
                if (error != null)
                {
                    Debug.Log("Error updating task: " + error);
                    return;
                }

                UpdateTaskDataObj(newTask, true);
            });
        }

        #endregion


        #region TaskManagement

        /// <summary>
        /// Three cases: the same object already registered only resorts and notifies; on the owner,
        /// a different object with an already registered id is marked selfDestruct so the first one
        /// stays; otherwise it is added, parented under the manager, sorted and announced.
        /// </summary>
        public void RegisterTaskObj(TaskDataObj taskObj)
        {
            if (GetTaskData(taskObj.data.Get().id) == taskObj)
            {
                SortAvailableTasks();
                availableTasksChangedEvent.Invoke();
                return;
            }

            if (IsOwnedByMe() && GetTaskData(taskObj.data.Get().id) != null)
            {
                taskObj.selfDestruct = true;
                return;
            }

            avaiableTasks.Add(taskObj);

            taskObj.transform.parent = gameObject.transform;
            SortAvailableTasks();
            availableTasksChangedEvent.Invoke();
        }

        /// <summary>
        /// On the owner, removing any task, not only the active one, clears the active id.
        /// </summary>
        public void DeregisterTaskObj(TaskDataObj taskObj)
        {
            avaiableTasks.Remove(taskObj);
            availableTasksChangedEvent.Invoke();
            if (IsOwnedByMe()) { SetActiveTaskID(""); }
        }

        /// <summary>
        /// Sorting uses string.CompareTo on names, which compares by the current culture.
        /// </summary>
        public void SortAvailableTasks()
        {
            if (avaiableTasks.Count < 2)
            {
                return;
            }

            avaiableTasks.Sort((x, y) => x.data.Get().name.CompareTo(y.data.Get().name));
        }

        /// <summary>
        /// Refused in EDIT mode or without ownership; a successful change also resets the collision
        /// counter.
        /// </summary>
        public void SetActiveTaskID(string id)
        {
            //Prevent task change when editing task
            if (taskMode.Get() == TaskMode.EDIT) { return; }

            if (!TakeOwnership()) { return; }
            activeTaskID.Set(id);

            CollisionControl.instance.ResetCollisionCounter();
        }

        public string GetActiveTaskID()
        {
            return activeTaskID.Get();
        }

        /// <summary>
        /// Blank ids return null without searching; the first object with a matching id wins.
        /// </summary>
        public TaskDataObj GetTaskData(string taskID)
        {
            if (string.IsNullOrWhiteSpace(taskID))
            {
                return null;
            }

            foreach (TaskDataObj taskObj in avaiableTasks)
            {
                if (taskObj.data.Get().id == taskID)
                {
                    return taskObj;
                }
            }

            return null;
        }

        /// <summary>
        /// Empty id: no task, targets reset and every tagged target removed. Unknown id: warning
        /// only. Same id as the active task: only a reset, so the run restarts without respawning.
        /// Other id: load the task and remove targets of other tasks.
        /// </summary>
        private void ApplyActiveTaskID(string taskID)
        {
            if (string.IsNullOrWhiteSpace(taskID))
            {
                // With no id, no task is active (a TaskDataObj made with new has no data).
                activeTaskData = null;
                ResetTask();
                if (activeTaskData != null)
                {
                    CleanupTaskTargetObjs(activeTaskData.data.Get().id);
                }
                else
                {
                    CleanupTaskTargetObjs("");
                }
                return;
            }

            // Find Task
            TaskDataObj data = GetTaskData(taskID);
            // An id can arrive before the task list is loaded; InitTaskObjs applies it again
            // later.
            if (data == null)
            {
                Debug.LogWarning("No task with id " + taskID + " available.");
                return;
            }

            // Check for same ids
            if (activeTaskData != null && data.GetId() == activeTaskData.GetId())
            {
                ResetTask();
                return;
            }

            // LoadTask spawns the new targets first; the cleanup then destroys only targets tagged
            // with a different task id.
            LoadTask(data);
            CleanupTaskTargetObjs(activeTaskData.data.Get().id);

        }
        #endregion


        #region TargetManagement

        private void SetTargetsCollected(int count)
        {
            targetsCollected.Set(count);
        }

        /// <summary>
        /// This callback and ApplyTargetsInTask only forward the value to UI listeners.
        /// </summary>
        private void ApplyTargetsCollected(int count)
        {
            targetsCollectedChanged.Invoke(count);
        }

        private void SetTargetsInTask(int count)
        {
            targetsInTask.Set(count);
        }

        private void ApplyTargetsInTask(int count)
        {
            targetsInTaskChanged.Invoke(count);
        }

        private void SetActiveTargetGroup(int group)
        {
            activeTargetGroup.Set(group);
        }

        /// <summary>
        /// Owner only: counts targets tagged with the active id, then compacts the order values of
        /// all targets.
        /// </summary>
        public void UpdateTargetsInTask()
        {
            if (!IsOwnedByMe()) { return; }
            int taskTargetCount = 0;
            foreach (GameObject obj in taskTargetObjs)
            {
                if (obj.GetComponentInChildren<TaskTargetObj>().GetTaskID() == activeTaskID.Get())
                {
                    taskTargetCount++;
                }
            }
            SetTargetsInTask(taskTargetCount);
            ReorderTaskTargets();
        }

        /// <summary>
        /// Owner only; ACTIVE and DISABLED targets are left as they are, so only INACTIVE targets
        /// of the new group light up.
        /// </summary>
        private void ApplyActiveTargetGroup(int group)
        {
            if (!IsOwnedByMe()) { return; }

            foreach (GameObject target in taskTargetObjs)
            {
                if (target.GetComponentInChildren<TaskTargetObj>().GetState() == TaskTargetObj.State.INACTIVE &&
                    target.GetComponentInChildren<TaskTargetObj>().GetGroup() == group)
                {
                    target.GetComponentInChildren<TaskTargetObj>().TakeOwnership();
                    target.GetComponentInChildren<TaskTargetObj>().SetState(TaskTargetObj.State.ACTIVE);
                }
            }
        }

        /// <summary>
        /// Smallest order among stored targets: -1 without an active task, int.MaxValue when it has
        /// no targets. Example: orders 2, 0, 3 give 0.
        /// </summary>
        private int GetMinTargetGroup()
        {
            int minGroup = int.MaxValue;
            if (activeTaskData == null)
            {
                return -1;
            }

            foreach (TaskTargetData target in activeTaskData.data.Get().targets)
            {
                minGroup = Mathf.Min(target.order, minGroup);
            }

            return minGroup;
        }

        #endregion


        #region TimerMgmt

        private void SetTimer(int timer)
        {
            taskTimer.Set(timer);
        }

        /// <summary>
        /// Negative time restarts the stopwatch and starts UpdateTimer; any other value stops both
        /// if a coroutine was ever started and publishes the value.
        /// </summary>
        private void ApplyTimer(int time)
        {

            //got a start time
            if (time < 0)
            {
                stopWatch.Restart();
                timerUpdate = UpdateTimer();
                StartCoroutine(timerUpdate);
                return;
            }

            if (timerUpdate != null)
            {
                stopWatch.Stop();
                StopCoroutine(timerUpdate);
            }
            // Set Timer
            timerChanged.Invoke(time);
        }

        /// <summary>
        /// Publishes elapsed milliseconds once per frame until ApplyTimer stops it.
        /// </summary>
        IEnumerator UpdateTimer()
        {
            while (true)
            {
                localTimer = (int)stopWatch.ElapsedMilliseconds;
                timerChanged.Invoke(localTimer);
                yield return new WaitForEndOfFrame();
            }
        }

        #endregion


        #region ModeManagement

        public void SetTaskMode(TaskMode mode)
        {
            //check owner
            if (!TakeOwnership())
            {
                return;
            }

            taskMode.Set(mode);

        }

        public TaskMode GetTaskMode()
        {
            return taskMode.Get();
        }

        private void ApplyTaskMode(TaskMode mode)
        {
            taskModeChanged.Invoke(mode);
        }

        /// <summary>
        /// EDIT turns dragging and order labels on for every target; RUN turns both off.
        /// </summary>
        private void OnModeChange(TaskMode mode)
        {
            //EDIT
            if (mode == TaskMode.EDIT)
            {
                foreach (GameObject obj in taskTargetObjs)
                {
                    obj.GetComponentInChildren<TaskTargetObj>().EnableDragging(true);
                    obj.GetComponentInChildren<TaskTargetObj>().EnableText(true);
                }
            }
            //RUN
            else if (mode == TaskMode.RUN)
            {
                foreach (GameObject obj in taskTargetObjs)
                {
                    obj.GetComponentInChildren<TaskTargetObj>().EnableDragging(false);
                    obj.GetComponentInChildren<TaskTargetObj>().EnableText(false);
                }
            }
        }

        #endregion


        #region TargetMgmt

        /// <summary>
        /// Owner only: destroys targets whose task id differs from taskID and whose DragHandle
        /// ownership can be taken. Unity defers Destroy to the end of the frame, so the list is not
        /// changed during the loop; entries leave it through TaskTargetObj.OnDestroy. The cleanup
        /// event fires on every client.
        /// </summary>
        private void CleanupTaskTargetObjs(string taskID)
        {
            if (IsOwnedByMe())
            {

                foreach (GameObject obj in taskTargetObjs)
                {
                    //Check if target exist in current task
                    if (obj.GetComponentInChildren<TaskTargetObj>().GetTaskID() != taskID &&
                        obj.GetComponentInChildren<DragHandle>().TakeOwnership())
                    {
                        Destroy(obj);
                    }
                }
            }

            taskCleanupEvent.Invoke();
        }

        /// <summary>
        /// Owner only: each target whose ownership can be taken goes back to INACTIVE, the
        /// collected count is zeroed, and with an active task the first group and target count are
        /// restored.
        /// </summary>
        private void ResetTask()
        {
            if (IsOwnedByMe())
            {
                foreach (GameObject obj in taskTargetObjs)
                {
                    TaskTargetObj target = obj.GetComponentInChildren<TaskTargetObj>();
                    if (target.TakeOwnership()) { target.TargetReset(); }
                }

                SetTargetsCollected(0);

                if (activeTaskData != null)
                {
                    // This runs after the targets are INACTIVE again, which ApplyActiveTargetGroup
                    // needs to activate them.
                    SetActiveTargetGroup(GetMinTargetGroup());
                    SetTargetsInTask(activeTaskData.data.Get().targets.Count);
                }
            }

            taskResetEvent.Invoke();
        }

        #endregion


        #region TaskHandling

        /// <summary>
        /// Every client stores the active task; only the owner in RUN mode spawns its targets and
        /// resets counters and timer.
        /// </summary>
        private void LoadTask(TaskDataObj data)
        {
            activeTaskData = data;

            if (IsOwnedByMe() && taskMode.Get() == TaskMode.RUN)
            {
                foreach (TaskTargetData pos in activeTaskData.data.Get().targets)
                {
                    GameObject spawned = SpawnTaskTargetObj(pos.pos, Quaternion.identity);
                    // The task id tag lets counting, saving and cleanup tell targets of different
                    // tasks apart.
                    spawned.GetComponentInChildren<TaskTargetObj>().SetTaskID(activeTaskData.data.Get().id);
                    spawned.GetComponentInChildren<TaskTargetObj>().SetOrder(pos.order);
                    spawned.GetComponentInChildren<TaskTargetObj>().TargetReset();
                    if (taskOffset != null)
                    {
                        // With worldPositionStays false the stored pos becomes the local position
                        // under taskOffset, matching the localPosition saved by GenerateTaskData.
                        spawned.transform.SetParent(taskOffset, false);
                    }
                    else
                    {
                        spawned.transform.SetParent(gameObject.transform, false);
                    }
                }

                // The new targets register only in a later Update (TaskTargetObj.Init), so this
                // group reaches them through AddTargetObj, which activates targets whose group
                // equals activeTargetGroup.
                SetActiveTargetGroup(GetMinTargetGroup());
                SetTargetsCollected(0);
                SetTargetsInTask(activeTaskData.data.Get().targets.Count);
                // Zero is a stopped timer; it starts when the first target is collected.
                SetTimer(0);
            }

            activeTaskChangedEvent.Invoke();
        }

        public GameObject SpawnTaskTargetObj(Vector3 pos, Quaternion rot)
        {
            return Instantiate(targetPrefab, pos, rot);
        }

        #endregion

        #region TargetAssignments

        /// <summary>
        /// Returns the live list, so changes by callers affect the manager.
        /// </summary>
        public List<TaskDataObj> GetAvailableTasks()
        {
            return avaiableTasks;
        }

        public Transform GetTaskOffset()
        {
            if (taskOffset == null)
            {
                return transform;
            }

            return taskOffset;
        }

        /// <summary>
        /// Called by each TaskTargetObj with its parent object. Dragging is on in every mode except
        /// RUN, and on the owner a target in the current group becomes ACTIVE.
        /// </summary>
        public void AddTargetObj(GameObject target)
        {
            //check if not already added
            if (taskTargetObjs.Contains(target))
            {
                return;
            }

            taskTargetObjs.Add(target);
            if (taskOffset != null)
            {
                target.transform.SetParent(taskOffset, false);
            }
            else
            {
                // The one-argument SetParent keeps the world position, unlike the taskOffset
                // branch which keeps local values.
                target.transform.SetParent(gameObject.transform);
            }


            switch (taskMode.Get())
            {
                case TaskMode.RUN:
                    target.GetComponentInChildren<TaskTargetObj>().EnableDragging(false);
                    break;
                default:
                    target.GetComponentInChildren<TaskTargetObj>().EnableDragging(true);
                    break;
            }

            if (IsOwnedByMe() &&
                target.GetComponentInChildren<TaskTargetObj>().GetGroup() == activeTargetGroup.Get())
            {

                target.GetComponentInChildren<TaskTargetObj>().TakeOwnership();
                target.GetComponentInChildren<TaskTargetObj>().SetState(TaskTargetObj.State.ACTIVE);
            }
        }

        public void RemoveTargetObj(GameObject target)
        {
            if (taskTargetObjs.Contains(target))
            {
                taskTargetObjs.Remove(target);
            }
        }

        /// <summary>
        /// Nothing happens without an arm controller or with zero suction, without ownership,
        /// outside RUN mode, or for a target that is not ACTIVE.
        /// </summary>
        public void TryTargetCollect(GameObject target)
        {
            if (armController == null || armController.GetSuctionStrength() == 0)
            {
                return;
            }

            //check owner
            if (!TakeOwnership() || taskMode.Get() != TaskMode.RUN)
            {
                return;
            }

            if (target.GetComponentInChildren<TaskTargetObj>().GetState() == TaskTargetObj.State.ACTIVE)
            {
                if (!target.GetComponentInChildren<TaskTargetObj>().TakeOwnership())
                {
                    return;
                }
                // The component is read through a child lookup, like elsewhere.
                target.GetComponentInChildren<TaskTargetObj>().SetState(TaskTargetObj.State.DISABLED);

                // Example with targetsInTask 3: the first collect gives 1 and starts the timer;
                // the third gives 3, which is >= 3, so the timer stops and the task finishes.
                SetTargetsCollected(targetsCollected.Get() + 1);


                // The first target starts the timer and the last one stops it; with one target
                // both happen.
                if ((targetsCollected.Get() == 1))
                {
                    //first target collected-start the timer
                    localTimer = 0;
                    SetTimer(-1);
                }
                if ((targetsCollected.Get() >= targetsInTask.Get()))
                {
                    //all targests collected stop timer
                    SetTimer(localTimer);
                    taskFinishedEvent.Invoke();
                }

                // The next group is the lowest order among targets not yet DISABLED, or -1 once
                // all are collected.
                SetActiveTargetGroup(CalcActiveTargetGroup());

            }

        }

        /// <summary>
        /// Sorts taskTargetObjs in place by order, across every task in the list, then returns the
        /// first non-DISABLED order; -1 when the list is empty or all are DISABLED.
        /// </summary>
        private int CalcActiveTargetGroup()
        {

            if (taskTargetObjs.Count == 0)
            {
                return -1;
            }
            taskTargetObjs.Sort((a, b) => a.GetComponentInChildren<TaskTargetObj>().GetOrder().CompareTo(b.GetComponentInChildren<TaskTargetObj>().GetOrder()));

            foreach (GameObject target in taskTargetObjs)
            {
                if (target.GetComponentInChildren<TaskTargetObj>().GetState() != TaskTargetObj.State.DISABLED)
                {
                    return target.GetComponentInChildren<TaskTargetObj>().GetOrder();
                }

            }
            return -1;
        }

        /// <summary>
        /// Sorts by order and renumbers distinct orders as 0, 1, 2 in sequence. Example: 2, 2, 5, 9
        /// become 0, 0, 1, 2. Targets with order -1 at the front keep -1, since -1 matches the
        /// starting lastOrder: -1, 3 become -1, 0.
        /// </summary>
        private void ReorderTaskTargets()
        {

            taskTargetObjs.Sort((a, b) => a.GetComponentInChildren<TaskTargetObj>().GetOrder().CompareTo(b.GetComponentInChildren<TaskTargetObj>().GetOrder()));

            int highestOrder = -1;
            int lastOrder = -1;
            foreach (GameObject target in taskTargetObjs)
            {
                int groupOrder = target.GetComponentInChildren<TaskTargetObj>().GetOrder();

                if (lastOrder != groupOrder) { highestOrder++; }

                lastOrder = groupOrder;
                target.GetComponentInChildren<TaskTargetObj>().SetOrder(highestOrder);
            }
        }

        /// <summary>
        /// Group and order are the same value; -1 when there are no targets.
        /// </summary>
        public int GetMaximumTaskGroup()
        {
            int maxGroup = -1;
            foreach (GameObject target in taskTargetObjs)
            {
                maxGroup = Mathf.Max(maxGroup, target.GetComponentInChildren<TaskTargetObj>().GetGroup());
            }

            return maxGroup;
        }

        #endregion

        /// <summary>
        /// Needs ownership of the task object. In the database callback, an active task is cleared
        /// along with its targets, then the task is deregistered and its TaskDataObj component
        /// destroyed; errors are only logged.
        /// </summary>
        public void DeleteTask(string taskID)
        {
            TaskDataObj taskObj = GetTaskData(taskID);
            if (taskObj == null) { return; }

            if (!taskObj.TakeOwnership()) { return; }


            TaskDatabaseManager.instance.DeleteTask(taskObj.data.Get().id, (deletedTask, error) =>
              {
                  if (error != null)
                  {
                      Debug.Log("Error deleting task: " + error);
                      return;
                  }

                  if (activeTaskData == taskObj)
                  {
                      activeTaskData = null;
                      CleanupTaskTargetObjs("");
                  }

                  DeregisterTaskObj(taskObj);


                  Destroy(taskObj);
              });

        }

    }
}
