using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using vBELTARIA;

/// <summary>
/// Lists the first results of the active task and highlights the most recent run. If that run is
/// not among the shown entries, it is appended at the end.
/// </summary>
public class TaskResultsUI : MonoBehaviour
{
    TaskManager manager;

    [SerializeField] private int highScoreLength = 10;
    private List<GameObject> scoreObjsList = new List<GameObject>();
    [SerializeField] private Canvas canvas;
    [SerializeField] private TMP_Text taskNameText;
    [SerializeField] private RectTransform entriesList;
    [SerializeField] private GameObject scoreEntry;

    private bool listEmpty;
    private bool showList;

    void Start()
    {
        // load task manager
        TelneMex.Fixture.Reference("TaskManager", (taskManager) =>
        {
            manager = taskManager.GetComponent<TaskManager>();

            // register for activeTask change
            manager.taskModeChanged.AddListener(SwitchTaskMode);
            SwitchTaskMode(manager.GetTaskMode());

            // display task
            manager.availableTasksChangedEvent.AddListener(ActiveTaskChanged);
            manager.activeTaskChangedEvent.AddListener(ActiveTaskChanged);
            ActiveTaskChanged(manager.GetActiveTaskID());

            // update tasks when finished new run
            manager.taskFinishedEvent.AddListener(ActiveTaskChanged);
        });
    }

    private void SwitchTaskMode(TaskManager.TaskMode taskMode)
    {
        // The list shows only outside edit mode, and only when it has entries.
        showList = taskMode != TaskManager.TaskMode.EDIT;
        UpdateVisability();
    }

    void UpdateVisability()
    {
        // toggle visability of task result menu
        canvas.enabled = showList && !listEmpty;
    }

    void ActiveTaskChanged()
    {
        ActiveTaskChanged(manager.GetActiveTaskID());
    }

    void ActiveTaskChanged(string taskID)
    {
        // Old rows are cleared first, so a missing task leaves no stale entries behind.
        ClearScoreList();

        if (manager.GetTaskData(taskID) == null)
        {
            listEmpty = true;
            UpdateVisability();
            return;
        }
        listEmpty = false;
        UpdateVisability();

        // get entries from database and display them
        GenerateListEntries(taskID);
    }

    private void GenerateListEntries(string taskID)
    {
        // update task name
        TaskData data = manager.GetTaskData(taskID).data.Get();
        taskNameText.text = data.name;
        // check if entries are available
        listEmpty = data.results.Count == 0;
        UpdateVisability();
        if (listEmpty)
        {
            return;
        }

        // find last result entry
        TaskResult lastResult = data.results[0];
        foreach (TaskResult result in data.results)
        {
            var date = System.DateTime.Parse(result.date, System.Globalization.CultureInfo.InvariantCulture);
            var lastDate = System.DateTime.Parse(lastResult.date, System.Globalization.CultureInfo.InvariantCulture);

            if (date.CompareTo(lastDate) > 0)
            {
                lastResult = result;
            }
        }


        bool lastEntryHighlighted = false;
        // loop to the minimum of highscorelength or length of results in the database
        for (int i = 0; i < Mathf.Min(highScoreLength, data.results.Count); i++)
        {
            // Divides by 1000 and cuts to two decimals: 12345 becomes 12.345, then 12.34.
            float score = manager.CalculateTaskScore(data.results[i]) / 1000f;
            score -= (score % 0.01f);

            // create score UI element
            GameObject resultEntry = Instantiate(scoreEntry);
            resultEntry.transform.SetParent(entriesList, false);
            resultEntry.GetComponent<TaskResultEntry>().SetScore(score.ToString() + " s");
            resultEntry.GetComponent<TaskResultEntry>().SetName(data.results[i].userAlias);
            // Matching is by date string, so every shown result with the latest date is
            // highlighted.
            if (data.results[i].date == lastResult.date)
            {
                resultEntry.GetComponent<TaskResultEntry>().Highlight(true);
                lastEntryHighlighted = true;
            }

            // Add instantiated score entry to list, so it can be deleted later
            scoreObjsList.Add(resultEntry);
        }

        // When the latest run is not already shown it is added as an extra row, so up to
        // highScoreLength + 1 rows appear.
        if (!lastEntryHighlighted)
        {
            // add element for last result in the list
            float score = manager.CalculateTaskScore(lastResult) / 1000f;
            score -= (score % 0.01f);

            // create score UI element
            GameObject resultEntry = Instantiate(scoreEntry);
            resultEntry.transform.SetParent(entriesList, false);
            resultEntry.GetComponent<TaskResultEntry>().SetScore(score.ToString() + " s");
            resultEntry.GetComponent<TaskResultEntry>().SetName(lastResult.userAlias);
            resultEntry.GetComponent<TaskResultEntry>().Highlight(true);

            // Add instantiated score entry to list, so it can be deleted later
            scoreObjsList.Add(resultEntry);
        }
    }

    private void ClearScoreList()
    {
        for(int i = 0; i < scoreObjsList.Count; i++)
        {
            Destroy(scoreObjsList[i]);
        }
        scoreObjsList.Clear();
    }

}
