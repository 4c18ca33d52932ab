/*
 * Holds the ID and name of the task being edited as network properties, plus a local list of
 * preview target objects. EditTask stores the ID, clears the previews and rebuilds them from
 * TaskManager's TaskDataObj. GeneratetaskData turns the listed previews back into a TaskData.
 * SwitchToRun can save that data, then clears the previews and sets RUN mode. Most actions require
 * ownership of this object first.
 */
using TelneMex;
using System.Collections.Generic;
using UnityEngine;

namespace vBELTARIA
{
    public class TaskEditor_old : NetworkObject
    {
        /// <summary>
        /// The first instance is kept. Later ones do not overwrite it.
        /// </summary>
        public static TaskEditor_old instance;

        private NetworkProperty<string> taskToEditID;
        private NetworkProperty<string> taskToEditName;

        [SerializeField]
        private GameObject targetPrefab;
        private List<GameObject> taskTargetPreviewObjs = new List<GameObject>();

        protected override void Awake()
        {
            if(instance == null)
            {
                instance = this;
            }
            taskToEditID = new NetworkProperty<string>(ApplyTaskToEditID);
            taskToEditName = new NetworkProperty<string>(ApplyTaskToEditName);
            AddProperty("taskToEditID", taskToEditID);
            AddProperty("taskToEditName", taskToEditName);
            base.Awake();
        }

        private void ApplyTaskToEditID(string id)
        {
        }

        private void ApplyTaskToEditName(string name)
        {
        }

        public GameObject CreateTargetPreviewObj(Vector3 pos = new Vector3(), int order = -1)
        {
            // get group if not given
            int groupToSet = (order == -1) ? GetTaskTargetMaxOrder() + 1 : order;

            // Create preview Target
            GameObject target = Instantiate(targetPrefab, pos, Quaternion.identity);
            // Instantiate does not add the object to taskTargetPreviewObjs. It is counted by
            // GetTaskTargetMaxOrder and saved by GeneratetaskData only after AddPreviewTarget
            // receives it. With groups 0 and 2 listed, the default order -1 yields 3.
            target.GetComponent<TaskTargetEditObj>().SetOrder(groupToSet);
            return target;
        }

        /// <summary>
        /// Show the preview objects inside the editor to Edit
        /// </summary>
        private void LoadTaskPreview()
        {
            // Only the owner builds previews.
            if (!IsOwnedByMe())
            {
                return;
            }

            TaskDataObj taskData = TaskManager.instance.GetTaskData(taskToEditID.Get());

            //If task is not in database
            if(taskData == null)
            {
                // If no data is found, nothing loads and the name stays cleared.
                return;
            }

            // The name is copied into the network property so that GeneratetaskData keeps it.
            taskToEditName.Set(taskData.data.Get().name);

            foreach(TaskTargetData target in taskData.data.Get().targets)
            {
                 CreateTargetPreviewObj(target.pos, target.order);
            }
        }

        /// <summary>
        /// Clear Preview Objects and reset Editor data
        /// </summary>
        private void ClearTaskPreview()
        {
            if (!IsOwnedByMe())
            {
                return;
            }
            taskToEditName.Set("");
            // delete all target previews
            for(int i=0; i < taskTargetPreviewObjs.Count; i++)
            {
                // A preview is destroyed only if its ownership can be taken. The list is cleared
                // regardless, so any preview that is not destroyed stops being tracked.
                if (taskTargetPreviewObjs[i].GetComponent<TaskTargetEditObj>().TakeOwnership())
                {
                    Destroy(taskTargetPreviewObjs[i]);
                }
                    
            }
            taskTargetPreviewObjs.Clear();             
        }

        public void AddPreviewTarget(GameObject target)
        {
            if (taskTargetPreviewObjs.Contains(target))
            {
                return;
            }
            taskTargetPreviewObjs.Add(target);
            // Previews are parented under the editor object.
            target.transform.parent = gameObject.transform;
        }

        public void RemovePreviewTarget(GameObject target)
        {
            if (taskTargetPreviewObjs.Contains(target))
            {
                taskTargetPreviewObjs.Remove(target);
            }
        }

        /// <summary>
        /// Generates new Task for Editor
        /// </summary>
        public void CreateNewTask()
        {
            // EditTask with an empty ID clears previews and loads nothing. GeneratetaskData later
            // assigns a fresh ID.
            TaskManager.instance.SetTaskMode(TaskManager.TaskMode.EDIT);
            EditTask("");
        }

        /// <summary>
        /// Switch to The Editor with current Active Task
        /// </summary>
        public void SwitchToEdit()
        {
            if (!TakeOwnership())
            {
                return;
            }


            string groupToSwitch = TaskManager.instance.GetActiveTaskID();

            // Without an active task, the mode stays unchanged.
            if (string.IsNullOrWhiteSpace(groupToSwitch))
            {
                return;
            }
            TaskManager.instance.SetTaskMode(TaskManager.TaskMode.EDIT);
            EditTask(groupToSwitch);
        }

        /// <summary>
        /// Switch to Run the Active Task
        /// </summary>
        public void SwitchToRun(bool save = false)
        {
            if (!TakeOwnership())
            {
                return;
            }
            if (save)
            {
                // Saving happens before the previews are cleared, because GeneratetaskData reads
                // them.
                TaskManager.instance.UpdateTaskDataObj(GeneratetaskData(), true);
            }
            

            ClearTaskPreview();
            TaskManager.instance.SetTaskMode(TaskManager.TaskMode.RUN);
        }

        /// <summary>
        /// Starts Editor Functionality
        /// </summary>
        /// <param name="taskID"></param>
        public void EditTask(string taskID)
        {
            if (!TakeOwnership())
            {
                return;
            }
            // The ID is set first because LoadTaskPreview reads it.
            taskToEditID.Set(taskID);

            ClearTaskPreview();
            LoadTaskPreview();
        }

        /// <summary>
        /// Generates Task from Scene like compiling, does not update the database
        /// </summary>
        /// <returns></returns>
        public TaskData GeneratetaskData()
        {
            if(!TakeOwnership())
            {
                return null;
            }
            TaskData newData = new TaskData();

            newData.id = taskToEditID.Get();
            // The generated GUID is not written back to taskToEditID, so each call for a blank ID
            // yields a different ID.
            if (string.IsNullOrWhiteSpace(newData.id))
            {
                newData.id = GenerateID();
            }

            // An empty name leaves newData.name at the TaskData default.
            if(taskToEditName.Get() != "")
            {
                newData.name = taskToEditName.Get();
            }
            
            foreach (GameObject target in taskTargetPreviewObjs)
            {
                TaskTargetData newTargetData = new TaskTargetData();

                newTargetData.order = target.GetComponent<TaskTargetEditObj>().group.Get();
                // Stores the world position and takes the order from the preview's group property.
                newTargetData.pos = target.transform.position;
                newData.targets.Add(newTargetData);
            }

            return newData;
        }

        /// <summary>
        /// generates unique TaskID
        /// </summary>
        /// <returns></returns>
        private string GenerateID()
        {
            return System.Guid.NewGuid().ToString();
        }


        /// <summary>
        /// Get high Task Target Order
        /// </summary>
        /// <returns></returns>
        public int GetTaskTargetMaxOrder()
        {
            // Starting at -1 means an empty list returns -1, so the first new target gets order 0.
            int max = -1;
            foreach (GameObject target in taskTargetPreviewObjs)
            {
                max = Mathf.Max(max, target.GetComponent<TaskTargetEditObj>().group.Get());
            }
            return max;
        }
    }

}
