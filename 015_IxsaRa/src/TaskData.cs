/*
 * Serializable records for a task: its id and name, its ordered target positions, and one result
 * per run with the user, time and collision counts.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class TaskData
{
    public string id = "default";
    public string name = "default";
    public List<TaskTargetData> targets = new List<TaskTargetData>();
    public List<TaskResult> results = new List<TaskResult>();
}

[System.Serializable]
public class TaskTargetData
{
    public Vector3 pos;
    public int order;
}

[System.Serializable]
public class TaskResult
{
    public string userName = "";
    public string userAlias = "";
    public int time;
    public int criticalCollisions;
    public int totalCollisions;
    /// <summary>
    /// Stored as text; the results list parses it with the invariant culture to find the newest
    /// run.
    /// </summary>
    public string date = "";
}
