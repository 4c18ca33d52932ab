/*
 * Task storage on top of the generic thing database. Each method passes its arguments and callback
 * straight to the matching base call.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Database;
using System;

[System.Serializable]
public class TaskList : ThingList<TaskData>
{
}

public class TaskDatabase : ThingDatabase<TaskData>
{
    /// <summary>
    /// All tasks of a scene share one path under the scene id: the id "abc" gives
    /// "/scenes/abc/things/task/".
    /// </summary>
    public TaskDatabase(DatabaseAccess database, string sceneId) : base(database, "/scenes/" + sceneId + "/things/task/")
    {
    }

    public void GetTaskList(Action<ThingList<TaskData>, String> callback)
    {
        List(callback);
    }

    public void GetTask(string id, Action<TaskData, String> callback)
    {
        Get(id, callback);
    }

    public void AddTask(TaskData task, Action<TaskData, String> callback)
    {
        Add(task, callback);
    }

    public void UpdateTask(string id, TaskData task, Action<TaskData, String> callback)
    {
        Update(id, task, callback);
    }

    public void DeleteTask(String id, Action<String, String> callback)
    {
        Delete(id, callback);
    }
}
