using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// Runs actions queued from any thread (socket callbacks) on the main thread, in order, during its
    /// Update. An action that throws is logged and the rest still run.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public class MainThreadActionQueue : MonoBehaviour {
        static MainThreadActionQueue instance;
        readonly ConcurrentQueue<Action> actions = new ConcurrentQueue<Action>();

        /// <summary>
        /// Created on first use, which must be on the main thread (the one that runs the player and
        /// so has its SynchronizationContext). Another thread gets the last instance as it is, since
        /// it may not create GameObjects.
        /// </summary>
        public static MainThreadActionQueue Instance {
            get {
                if (instance == null && (ReferenceEquals(instance, null) || SynchronizationContext.Current != null)) {
                    GameObject go = new GameObject("MainThreadActionQueue");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<MainThreadActionQueue>();
                }
                return instance;
            }
        }

        public void EnqueueAction(Action action) {
            actions.Enqueue(action);
        }

        void Update() {
            // Only what was queued before this frame started runs now; later actions wait a frame.
            int count = actions.Count;
            for (int i = 0; i < count && actions.TryDequeue(out Action action); i++) {
                try {
                    action();
                } catch (Exception e) {
                    Debug.LogException(e);
                }
            }
        }
    }
}
