using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using IxsaRa.UI;
using TelneMex;

namespace vBELTARIA
{
/// <summary>
/// Shows task progress, the timer, collision counts and one button per available task, keyed by
/// task id.
/// </summary>
public class TaskManagerUI : MonoBehaviour
{

    [SerializeField]
    private List<GameObject> uiElements = new List<GameObject>(); // UI elements to enable/disable if the task editing is allowed

    private TaskManager manager;

    private int targetsCollected;

    private int targetsInTask;

    [SerializeField]
    private TMP_Text taskProgressText; // text box displaying the tasks progress

    [SerializeField]
    private TMP_Text taskTimer;// text box displaying the task timer

    private Dictionary<string, GameObject> taskButtons = new Dictionary<string, GameObject>(); // available tasks

    [SerializeField]
    private GameObject buttonPrefab; // button prefab, used to generate task menu buttons for each available task

    [SerializeField]
    private GameObject buttonScrollviewContent; // container for task menu buttons

    [SerializeField]
    private Color buttonDefaultColor; // default color of the task menu buttons

    [SerializeField]
    private Color buttonHighlightColor; // color of highlighted task menu buttons

    [SerializeField]
    private Button taskResetButton; // reset the active task

    [SerializeField]
    private TMP_Text numberOfCollisionsText;

    [SerializeField]
    private TMP_Text numberOfCriticalCollisionsText;

    // the currently highlighted task
    private GameObject activeTaskButton;

    private int numberOfCollisions = 0;
    private int numberOfCriticalCollisions = 0;

    public CollisionControl collisionControl;

    private void Start()
    {

        // assign event handler to TaskManager
        manager = TaskManager.instance;
        // Uses the static TaskManager instance, so a TaskManager must exist before this Start
        // runs.
        manager.targetsCollectedChanged.AddListener(SetTargetsCollected);
        manager.targetsInTaskChanged.AddListener(SetTargetsInTask);
        manager.timerChanged.AddListener(UpdateTaskTimer);
        manager.availableTasksChangedEvent.AddListener(UpdateTaskButtons);
        manager.activeTaskChangedEvent.AddListener(HighlightActiveButton);
        manager.taskModeChanged.AddListener(ToggleUIElements);
        AssignButtons();

        // referneces to collision events
        if(collisionControl)
        {
            collisionControl.criticalCollisionCounterChanged.AddListener(UpdateNumberOfCriticalCollisions);
            collisionControl.totalCollisionCounterChanged.AddListener(UpdateNumberOfCollisions);
        }
    }

    // set click callback for all buttons
    private void AssignButtons()
    {
        // reset active task
        if (taskResetButton != null)
            taskResetButton.onClick.AddListener(() => { manager.SetActiveTaskID(manager.GetActiveTaskID()); });
    }

    /// <summary>
    /// Toggle UI elements based on RUN or EDIT mode.
    /// </summary>
    /// <param name="mode"></param>
    private void ToggleUIElements(TaskManager.TaskMode mode)
    {
        foreach (GameObject element in uiElements)
        {
            element.SetActive(mode == TaskManager.TaskMode.RUN);
        }
    }

    /// <summary>
    /// set number of collected target objects for the task progress display
    /// </summary>
    public void SetTargetsCollected(int collected)
    {
        targetsCollected = collected;
        UpdateTaskProgress();
    }

    /// <summary>
    /// set total number of target objects for the task progress display
    /// </summary>
    public void SetTargetsInTask(int count)
    {
        targetsInTask = count;
        UpdateTaskProgress();

    }

    /// <summary>
    /// update the displayed progress string
    /// </summary>
    private void UpdateTaskProgress()
    {
        taskProgressText.text = targetsCollected + "/" + targetsInTask;
    }

    /// <summary>
    /// update the displayed timer
    /// </summary>
    /// <param name="time">time in ms</param>
    private void UpdateTaskTimer(int time)
    {
        int sec = 0;
        int min = 0;

        // get minutes and seconds
        min = (time - time % 60000) / 60000;
        // Time is in milliseconds. For example, 125500 ms gives min 2 and sec 5. Seconds are not
        // zero padded, so this shows "2:5".
        sec = (time - min * 60 * 1000 - time % 1000) / 1000;

        // update string
        taskTimer.text = min + ":" + sec;
    
    }

    #region BUTTONS

    /// <summary>
    /// Update the list of task menu buttons
    /// </summary>
    private void UpdateTaskButtons()
    {
        List<TaskDataObj> availableTasks = manager.GetAvailableTasks();

        // remove task menu buttons that are no longer used
        RemoveUnusedtaskButtons(availableTasks);

        // generate new 
        GenerateNewTaskButtons(availableTasks);

        // highlight the active tasks button
        HighlightActiveButton();
    }

    /// <summary>
    /// Remove available tasks buttoms that are unused.
    /// </summary>
    /// <param name="availableTasks"> List of currently available tasks</param>
    private void RemoveUnusedtaskButtons(List<TaskDataObj> availableTasks)
    {

        // get all available task ids
        List<string> availableTaskIDs = new List<string>();
        foreach (TaskDataObj data in availableTasks)
        {
            // Collects every id that still has a task; buttons whose id is absent are removed
            // below.
            availableTaskIDs.Add(data.data.Get().id);
        }

        // get all task ids that have a task button
        List<string> availableTaskButtonIDs = new List<string>();
        // Keys are copied first because taskButtons is changed inside the removal loop, and
        // changing a dictionary while looping over its keys throws.
        foreach (string id in taskButtons.Keys)
        {
            availableTaskButtonIDs.Add(id);
        }

        // remove buttons for ids not found in set of all task ids
        foreach (string id in availableTaskButtonIDs)
        {
            if (!availableTaskIDs.Contains(id))
            {
                // task button not needed, delete
                Destroy(taskButtons[id]);
                taskButtons.Remove(id);
            }
        }
    }

    /// <summary>
    /// Generate new task button in the task menu for each task in availableTasks.
    /// </summary>
    /// <param name="availableTasks">List of currently available tasks.</param>
    private void GenerateNewTaskButtons(List<TaskDataObj> availableTasks)
    {
        foreach (TaskDataObj data in availableTasks)
        {
            // for each task...

            if (!taskButtons.ContainsKey(data.data.Get().id))
            {
                // generate a new button if none exists for this task

                // instantiate button object
                GameObject button = Instantiate(buttonPrefab);
                var buttonComponent = button.GetComponent<UIButton>();
                // The network name is derived from the task id, so each task's button has its own
                // networked identity.
                buttonComponent.networkName = "DepthButton" + data.data.Get().id;
                buttonComponent.registrationMode = NetworkRegistrationMode.LocalCreateFullSync;
                buttonComponent.persistenceLevel = PersistenceLevel.None;

                // The position, scale and rotation are reset after parenting, so the button sits
                // in the scroll content without any offset or scale from the prefab.
                button.transform.SetParent(buttonScrollviewContent.transform);
                button.transform.localPosition = Vector3.zero;
                button.transform.localScale = Vector3.one;
                button.transform.localEulerAngles = Vector3.zero;

                // set on click event
                buttonComponent.button.onClick.AddListener(() =>
                {manager.SetActiveTaskID(data.data.Get().id);});
                // Requires an AudioSource on this same GameObject; ButtonOnClickAudio calls
                // GetComponent without a check.
                buttonComponent.button.onClick.AddListener(() =>
                {ButtonOnClickAudio();});

                // set name
                buttonComponent.SetText(data.data.Get().name);

                // store reference
                taskButtons.Add(data.data.Get().id, button);
            }
            else
            {
                // display updated task name
                taskButtons[data.data.Get().id].GetComponent<UIButton>().SetText(data.data.Get().name);
            }
        }
    }

    private void ButtonOnClickAudio()
    {
        GetComponent<AudioSource>().Play();
    }

    /// <summary>
    /// Update style of buttons based on being active or not.
    /// </summary>
    private void HighlightActiveButton()
    {
        string taskId = manager.GetActiveTaskID();

        // revert style of current active button
        if (activeTaskButton != null)
        {
            // The previously active button is switched back to the plain style before the new one
            // is marked. If no id matches, no button stays marked, but activeTaskButton keeps its
            // old reference.
            activeTaskButton.GetComponent<UIButton>().SetItemState(UIButton.ItemState.highlightSelect); // must be active, as this button was the active task once
        }

        // search for button that belongs to active task
        foreach (KeyValuePair<string, GameObject> button in taskButtons)
        {
            // test if key matches active task id
            if (button.Key == taskId)
            {
                // store active button
                activeTaskButton = button.Value;

                // set style
                activeTaskButton.GetComponent<UIButton>().SetItemState(UIButton.ItemState.required);
            }
        }
    }

    #endregion

    #region COLLlSIONS

    // Number of critical collsions updated
    private void UpdateNumberOfCriticalCollisions(int newNumberOfCriticalCollisions)
    {
        numberOfCriticalCollisions = newNumberOfCriticalCollisions;
        numberOfCriticalCollisionsText.text = newNumberOfCriticalCollisions.ToString();
    }

    // Number of collsions updated
    private void UpdateNumberOfCollisions(int newNumberOfCollisions)
    {
        numberOfCollisions = newNumberOfCollisions;
        // The total count includes critical collisions, so the text shows only the non-critical
        // ones. For example, 7 total with 2 critical shows 5. This depends on the critical count
        // being updated first.
        numberOfCollisionsText.text = (newNumberOfCollisions - numberOfCriticalCollisions).ToString();
    }

    #endregion
}
}
