/*
 * Base class that keeps one MonoBehaviour instance per type T. The instance getter finds an
 * existing object or creates a GameObject for it. Awake claims the empty slot, or destroys the
 * GameObject of any second copy.
 */
using UnityEngine;

namespace TelneMex {
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour {
        private static readonly object lockObj = new object();

        private static T _instance;
        public static T instance {
            get {
                // The lock serializes the lookup so two callers cannot both create an object.
                lock (lockObj) {
                    if (_instance == null) {
                        _instance = FindFirstObjectByType<T>();

                        // Create if not present.
                        if (_instance == null) {
                            // AddComponent runs the new component's Awake at once, which fills
                            // _instance and calls Initialize.
                            _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                        }
                    }

                    return _instance;
                }
            }
        }

        protected virtual void Awake() {
            if (_instance == null) {
                _instance = this as T;

                // Initialize runs only from the Awake that finds the slot empty.
                Initialize();
            } else if (_instance != this) {
                // The whole GameObject is destroyed, not just this component.
                Destroy(this.gameObject);
            }
        }

        protected virtual void Initialize() {
        }
    }
}
