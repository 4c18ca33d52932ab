/*
 * Gives the scene one access point to task storage. In Awake it finds a Database in the scene and
 * builds a TaskDatabase for the configured scene ID. Each public method forwards its arguments and
 * callback unchanged to that TaskDatabase. Start raises loginEvent if the database already reports
 * a logged-in session.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Database;

namespace vBELTARIA
{
    public class TaskDatabaseManager : MonoBehaviour
    {
        public static TaskDatabaseManager instance { get; private set; }

        [SerializeField]
        private string taskSceneID = "";

        private Database dbAccess;
        private TaskDatabase taskDB;

        public UnityEvent loginEvent = new UnityEvent();

        private void Awake()
        {
            // The first instance stays in the static field. A later instance does not replace it
            // but still builds its own TaskDatabase.
            if (instance == null)
            {
                instance = this;
            }

            if (dbAccess == null)
            {
                // If the scene has no Database, dbAccess stays null and is passed on as null.
                dbAccess = FindFirstObjectByType<Database>();
            }

            taskDB = new TaskDatabase(dbAccess, taskSceneID);
        }

        void Start()
        {
            // Only a session already logged in by Start triggers loginEvent here.
            if (dbAccess != null && dbAccess.IsLoggedIn())
            {
                loginEvent.Invoke();
            }
        }

        /// <summary>
        /// Results arrive through the callback, not as a return value.
        /// </summary>
        public void GetTaskList(Action<ThingList<TaskData>, string> callback)
        {
            taskDB.GetTaskList(callback);
        }

        public void GetTask(string id, Action<TaskData, string> callback)
        {
            taskDB.GetTask(id, callback);
        }

        public void AddTask(TaskData task, Action<TaskData, string> callback)
        {
            taskDB.AddTask(task, callback);
        }


        public void UpdateTask(string id, TaskData task, Action<TaskData, string> callback)
        {
            taskDB.UpdateTask(id, task, callback);
        }


        public void DeleteTask(string id, Action<string, string> callback)
        {
            taskDB.DeleteTask(id, callback);
        }
    }
}
