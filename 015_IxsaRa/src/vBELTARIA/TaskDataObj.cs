/*
 * Wraps a TaskData in a networked property and registers this object with TaskManager whenever the
 * property's apply callback runs. If no TaskManager exists yet, registration waits for the local
 * scene-loaded event. On destroy it drops that listener and deregisters. Setting selfDestruct
 * destroys the object once ownership is obtained.
 */
using TelneMex;
using UnityEngine.SceneManagement;

using IxsaRa.Core;

namespace vBELTARIA
{
    public class TaskDataObj: NetworkObject
    {
        public NetworkProperty<TaskData> data;
        public bool selfDestruct = false;

        protected override void Awake()
        {
            data = new NetworkProperty<TaskData>(ApllyTaskData);
            AddProperty("taskData", data);
            base.Awake();
        }

        void Update()
        {
            // TakeOwnership is retried every frame while selfDestruct is set. Short-circuiting
            // means no ownership is requested while selfDestruct is false.
            if(selfDestruct && TakeOwnership())
            {
                Destroy(gameObject);
            }
        }

        protected override void OnDestroy()
        {
            if (IxsaRa.Core.SceneManager.instance != null)
            {
                IxsaRa.Core.SceneManager.instance.localSceneLoadedEvent.RemoveListener(RegisterToManager);
            }
            TaskManager.instance.DeregisterTaskObj(this);
            base.OnDestroy();
        }

        void ApllyTaskData(TaskData newData)
        {
            if (TaskManager.instance != null)
            {
                RegisterToManager(null);
            }
            else
            {
                // Removing the listener before adding it keeps repeated applies from stacking
                // duplicate registrations.
                IxsaRa.Core.SceneManager.instance.localSceneLoadedEvent.RemoveListener(RegisterToManager);
                IxsaRa.Core.SceneManager.instance.localSceneLoadedEvent.AddListener(RegisterToManager);
            }
            
        }

        /// <summary>
        /// The scene argument is ignored, so the apply path can call this directly with null.
        /// </summary>
        void RegisterToManager(Scene? scn)
        {
            TaskManager.instance.RegisterTaskObj(this);
        }
    }
}
