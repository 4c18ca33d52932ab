/*
 * Drives the in-scene task editor through two EditorArea zones. After TaskManager is ready, it
 * follows the task mode. EDIT shows the zones and spawns a target object into an empty spawn zone.
 * RUN deletes whatever is still in the spawn zone and hides both zones. An object dragged out of
 * the spawn zone joins the active task as its next step, and the emptied zone refills. An object
 * entering the delete zone is destroyed, at once if not dragged or on drag release otherwise, and
 * leaving that zone cancels the pending deletion.
 */
using UnityEngine;
using IxsaRa.Core;

namespace vBELTARIA
{
    public class TaskEditor : MonoBehaviour
    {
        [SerializeField]
        private GameObject spawnArea;
        [SerializeField]
        private GameObject deleteArea;

        [SerializeField]
        private GameObject targetPrefab;

        // Start is called before the first frame update
        void Start()
        {
            // Setup waits for TaskManager's ready event because Init reads the mode and registers
            // listeners on the manager.
            TaskManager.instance.ready.AddListener(Init);
        }

        private void Init()
        {
            TaskManager.instance.taskModeChanged.AddListener(UpdateMode);

            // taskModeChanged covers only later changes, so the current mode is applied here once.
            UpdateMode(TaskManager.instance.GetTaskMode());

            if(spawnArea != null)
            {
                EditorArea spawnAreaEditor = spawnArea.GetComponent<EditorArea>();
                // When the last object leaves the spawn zone, a replacement is spawned.
                spawnAreaEditor.areaEmpty.AddListener(SpawnTaskObject);
                spawnAreaEditor.objExited.AddListener(InitTaskObject);
            }
            
            if(deleteArea != null)
            {
                EditorArea deleteAreaEditor = deleteArea.GetComponent<EditorArea>();
                deleteAreaEditor.objEntered.AddListener(DeleteTaskObject);
                deleteAreaEditor.objExited.AddListener(KeepTaskObject);
            }
        }

        private void UpdateMode(TaskManager.TaskMode mode)
        {
            // Modes other than RUN and EDIT leave the editor as it is.
            if (mode == TaskManager.TaskMode.RUN)
            {
                DisableEditor();
                return;
            }
            if(mode == TaskManager.TaskMode.EDIT)
            {
                EnableEditor();
                return;
            }
        }

        private void EnableEditor()
        {
            if(spawnArea != null)
            {
                spawnArea.SetActive(true);
                // The count check avoids a second spawn when EDIT is re-entered while an object
                // still sits in the zone.
                if (spawnArea.GetComponent<EditorArea>().GetObjCount() == 0)
                {
                    SpawnTaskObject();
                }
            }
            
            if(deleteArea != null)
            {
                deleteArea.SetActive(true);
            }
        }

        private void DisableEditor()
        {
            if(spawnArea != null)
            {
                // Objects still here were never assigned to a task, so they are removed. The
                // CleanupList call after the loop prunes the destroyed entries.
                foreach(GameObject obj in spawnArea.GetComponent<EditorArea>().GetObjsInArea())
                {
                    DeleteTaskObject(obj);
                }
                spawnArea.GetComponent<EditorArea>().CleanupList();
                spawnArea.SetActive(false);
            }
            
            if(deleteArea != null)
            {
                deleteArea.SetActive(false);
            }
        }

        private void SpawnTaskObject()
        {
            // Only the TaskManager owner spawns, so one client creates each networked target.
            if(!TaskManager.instance.IsOwnedByMe())
            {
                return;
            }

            if(spawnArea == null)
            {
                return;
            }

            // Converts the zone's world position into the local space of the transform from
            // GetTaskOffset, and passes that as the spawn offset.
            Vector3 spawnOffset = TaskManager.instance.GetTaskOffset().InverseTransformPoint(spawnArea.transform.position);

            GameObject taskTargetObj = TaskManager.instance.SpawnTaskTargetObj(spawnOffset, Quaternion.identity);
            TaskTargetObj script = taskTargetObj.GetComponentInChildren<TaskTargetObj>();

            //Enable dragging once fully initialised
            script.ready.AddListener(() => script.EnableDragging(true));
        }

        private void InitTaskObject(GameObject obj)
        {
            // Unlike the other handlers, this one takes ownership instead of returning.
            if(!TaskManager.instance.IsOwnedByMe())
            {
                TaskManager.instance.TakeOwnership();
            }

            if (obj.GetComponent<TaskTargetObj>() == null)
            {
                return;
            }

            TaskTargetObj script = obj.GetComponent<TaskTargetObj>();

            // With no active task the object cannot be assigned, so it is discarded.
            if (string.IsNullOrWhiteSpace(TaskManager.instance.GetActiveTaskID()))
            {
                DeleteTaskObject(obj);
                spawnArea.GetComponent<EditorArea>().CleanupList();
                return;
            }

            script.SetTaskID(TaskManager.instance.GetActiveTaskID());
            // Appends as the last step. For example, a maximum group of 3 gives the new target
            // order 4.
            script.SetOrder(TaskManager.instance.GetMaximumTaskGroup() + 1);

            script.TargetReset();

            TaskManager.instance.UpdateTargetsInTask();
        }

        private void DeleteTaskObject(GameObject obj)
        {
            if (!TaskManager.instance.IsOwnedByMe())
            {
                return;
            }
            // The parent is destroyed, and this happens immediately when the object is not being
            // dragged.
            if (!obj.GetComponentInParent<IxsaRaRayInteractable>().GetIsDragged())
            {
                Destroy(obj.transform.parent.gameObject);
                TaskManager.instance.UpdateTargetsInTask();
                return;
            }
            // While dragged, deletion waits until the drag event reports false, meaning release.
            obj.GetComponentInParent<IxsaRaRayInteractable>().draggingStartStopEvent.AddListener((drag) =>
                {
                    if (!drag)
                    {
                        Destroy(obj.transform.parent.gameObject);
                        TaskManager.instance.UpdateTargetsInTask();
                    }
                });
        }

        private void KeepTaskObject(GameObject obj)
        {
            if (!TaskManager.instance.IsOwnedByMe())
            {
                return;
            }
            // Clears every listener on the drag event, which cancels the deferred deletion along
            // with any other listeners on it.
            obj.GetComponentInParent<IxsaRaRayInteractable>().draggingStartStopEvent.RemoveAllListeners();
        }
    }
}
