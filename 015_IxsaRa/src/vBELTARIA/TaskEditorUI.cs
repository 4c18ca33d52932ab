using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TelneMex;
using IxsaRa.UI;
using IxsaRa.Core;

namespace vBELTARIA
{
/// <summary>
/// Shows and hides the task editing controls according to the task manager's mode and the active
/// scene's editable flag. All button fields except the listeners in AssignButtons are used without
/// null checks, so they must be assigned in the inspector.
/// </summary>
public class TaskEditorUI : MonoBehaviour
{
    [SerializeField]
    private List<GameObject> uiElements = new List<GameObject>(); // UI elements to enable/disable if the task editing is allowed

    [SerializeField]
    private Button newTaskButton; // create new task 

    [SerializeField]
    private Button editTaskButton; // edit existing task in place

    [SerializeField]
    private Button cancelEditButton; // abort task editing

    [SerializeField]
    private Button saveEditButton; // commit changes to task editing

    [SerializeField]
    private Button initDeleteButton; // initiate delete task

    [SerializeField]
    private Button deleteButton; // delete existing task

    [SerializeField]
    private Button cancelDeleteButton; // cancel task delete

    [SerializeField]
    private TMP_InputField taskNameInput;// reference to the InputField used to enter a task's name

    [SerializeField]
    private GameObject taskList; // hierarchical list of availabletasks

    [SerializeField]
    private GameObject collisionPanel; // collision counter panel

    private TaskManager manager;

    private void Start()
    {
        // Everything that touches the manager waits for the TaskManager fixture callback, because
        // manager is null until then; the scene listener below is registered right away.
        Fixture.Reference("TaskManager", (IFixture taskManager) =>
        {
            manager = taskManager.GetComponent<TaskManager>();
            manager.taskModeChanged.AddListener(SwitchTaskMode);
            // Applies the current mode and active task once, since the listeners only fire on
            // later changes.
            SwitchTaskMode(manager.GetTaskMode());
            manager.activeTaskChangedEvent.AddListener(ActiveTaskChanged);
            ActiveTaskChanged(manager.GetActiveTaskID());
            // Buttons are wired only after the manager exists, because the listeners capture
            // manager methods.
            AssignButtons();
        });
        
        IxsaRa.Core.SceneManager.instance.sceneInitDoneEvent.AddListener(OnSceneSwitch);
    }

    // set click callback for all buttons
    private void AssignButtons()
    {
        // new task
        if (newTaskButton != null)
            newTaskButton.onClick.AddListener(manager.NewTask);

        // edit task
        if (editTaskButton != null)    
            editTaskButton.onClick.AddListener(manager.EditSelectedTask);

        // delete task
        if (deleteButton != null)
            deleteButton.onClick.AddListener(TriggerDelete);

        // init delete task
        if (initDeleteButton != null)
            initDeleteButton.onClick.AddListener(InitDelete);

        // cancel delete task
        if (cancelDeleteButton != null)
            cancelDeleteButton.onClick.AddListener(CancelDelete);

        // save task edits
        if (saveEditButton != null)
        {
            // The name listener is added before SaveAndRunMode, so the typed name reaches the
            // manager before the save runs; reversing the order would save the old name.
            if (taskNameInput != null)
            {
                saveEditButton.onClick.AddListener(() =>
                {
                    Debug.Log("UpdateActiveTaskName " + taskNameInput.text);
                    manager.UpdateActiveTaskName(taskNameInput.text);
                });
            }
            saveEditButton.onClick.AddListener(manager.SaveAndRunMode);
        }
            

        // cancel task edits
        if (cancelEditButton != null)
            cancelEditButton.onClick.AddListener(manager.ResetAndRunMode);
    }

    private void OnSceneSwitch()
    {
        // Shows the editing elements only when the newly loaded scene is marked editable.
        bool editable = IxsaRa.Core.SceneManager.instance.GetActiveSceneDescription().editable;
        EnableUIElements(editable);
    }

    private void EnableUIElements(bool enabled)
    {
        foreach (GameObject element in uiElements)
        {
            element.SetActive(enabled);
        }
    }

    private void TriggerDelete()
    {
        // The delete confirmation buttons are hidden again after deleting, so the normal button
        // set returns.
        manager.DelteAndRunMode();
        CancelDelete();
    }

    // active task changed in manager
    private void ActiveTaskChanged()
    {
        // Guards against calls that arrive before the TaskManager fixture callback has set
        // manager.
        if(manager == null)
        {
            return;
        }
        ActiveTaskChanged(manager.GetActiveTaskID());
    }

    // active task changed in manager
    private void ActiveTaskChanged(string id)
    {
        // enable/disable edit-experience-button
        editTaskButton.interactable = !string.IsNullOrWhiteSpace(id);

        // enable/disable delete task button
        initDeleteButton.interactable = !string.IsNullOrWhiteSpace(id);

        // Also runs for an empty or unknown id; the name field is left as it is when no task data
        // exists.
        if (manager.GetTaskData(id) != null)
            taskNameInput.text = manager.GetTaskData(id).data.Get().name;
    }

    /// <summary>
    /// Switch between the 'manage task' and 'run mode'
    /// </summary>
    /// <param name="mode"></param>
    private void SwitchTaskMode(TaskManager.TaskMode mode)
    {
        // show the UI for experiencing tasks
        if (mode == TaskManager.TaskMode.RUN)
        {
            newTaskButton.gameObject.SetActive(true);
            editTaskButton.gameObject.SetActive(true);
            cancelEditButton.gameObject.SetActive(false);
            saveEditButton.gameObject.SetActive(false);
            initDeleteButton.gameObject.SetActive(true);
            deleteButton.gameObject.SetActive(false);
            cancelDeleteButton.gameObject.SetActive(false);
            taskList.SetActive(true);
            collisionPanel.SetActive(true);
            taskNameInput.gameObject.SetActive(false);

            // Returning to run mode re-evaluates which buttons are interactable, because edit mode
            // forces the edit button off.
            ActiveTaskChanged(manager.GetActiveTaskID());
            return;
        }

        // show the UI for editing tasks

        newTaskButton.gameObject.SetActive(false);
        editTaskButton.gameObject.SetActive(true);
        cancelEditButton.gameObject.SetActive(true);
        saveEditButton.gameObject.SetActive(true);
        initDeleteButton.gameObject.SetActive(false);
        deleteButton.gameObject.SetActive(false);
        cancelDeleteButton.gameObject.SetActive(false);
        taskList.SetActive(false);
        collisionPanel.SetActive(false);
        taskNameInput.gameObject.SetActive(true);
        // The edit button is visible in edit mode but stays disabled, so editing cannot be
        // restarted while already editing.
        editTaskButton.interactable = false;
    }

    // initiate delete a task
    private void InitDelete()
    {
        newTaskButton.gameObject.SetActive(true);
        editTaskButton.gameObject.SetActive(false);
        cancelEditButton.gameObject.SetActive(false);
        saveEditButton.gameObject.SetActive(false);
        initDeleteButton.gameObject.SetActive(false);
        deleteButton.gameObject.SetActive(true);
        cancelDeleteButton.gameObject.SetActive(true);

        // New task stays visible but cannot be clicked while a delete is awaiting confirmation;
        // CancelDelete turns it back on.
        newTaskButton.interactable = false;
    }

    // cancel delete task
    private void CancelDelete()
    {
        newTaskButton.gameObject.SetActive(true);
        editTaskButton.gameObject.SetActive(true);
        cancelEditButton.gameObject.SetActive(false);
        saveEditButton.gameObject.SetActive(false);
        initDeleteButton.gameObject.SetActive(true);
        deleteButton.gameObject.SetActive(false);
        cancelDeleteButton.gameObject.SetActive(false);

        newTaskButton.interactable = true;
    }
}
}
