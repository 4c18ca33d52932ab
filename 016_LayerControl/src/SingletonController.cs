using UnityEngine;

namespace LayerControl
{
    /// <summary>
    /// Generic singleton base class that alerts when instance is null and provides DontDestroyOnLoad functionality.
    /// </summary>
    /// <typeparam name="T">The type that inherits from SingletonController</typeparam>
    public abstract class SingletonController<T> : MonoBehaviour where T : SingletonController<T>
    {
        [SerializeField] protected bool enableDebugLogging = false;
        
        private static T _instance;

        /// <summary>
        /// Called when the singleton instance is being initialized.
        /// Override this instead of Awake for cleaner initialization.
        /// </summary>
        protected abstract void OnAwake();

        /// <summary>
        /// Gets the singleton instance. Logs an error if instance is null.
        /// </summary>
        public static T Instance
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed instance as missing, so a
                // stale reference is looked up again.
                if (_instance == null)
                {
                    // The lazy lookup can return an object whose Awake has not run yet, so OnAwake
                    // may not have happened.
                    _instance = FindAnyObjectByType<T>();
                    
                    if (_instance == null)
                    {
                        Debug.LogError($"[{typeof(T).Name}] No instance found in scene");
                    }
                }
                
                return _instance;
            }
        }

        /// <summary>
        /// Checks if an instance exists without logging an error
        /// </summary>
        public static bool HasInstance => _instance != null;

        /// <summary>
        /// Derived classes that override Awake must call this base, or the instance is never
        /// registered and OnAwake never runs.
        /// </summary>
        protected virtual void Awake()
        {
            // If instance already exists and it's not this one, destroy this one
            if (_instance != null && _instance != this)
            {
                Debug.LogWarning($"[{typeof(T).Name}] Duplicate instance detected, destroying");
                // Destroy takes effect at the end of the frame, so OnDestroy still runs later and
                // leaves the existing instance registered.
                Destroy(gameObject);
                return;
            }

            // Set this as the instance
            _instance = this as T;
            // DontDestroyOnLoad only works on root objects, so a singleton placed under a parent
            // is not kept across scene loads.
            DontDestroyOnLoad(gameObject);
            
            OnAwake();
        }

        protected virtual void OnDestroy()
        {
            // Only the registered instance clears the static field, so destroying a rejected
            // duplicate keeps the original alive.
            if (_instance == this)
            {
                _instance = null;
            }
            
            OnDestroyCallback();
        }

        /// <summary>
        /// Called when the singleton is destroyed.
        /// Override this for cleanup logic instead of OnDestroy.
        /// </summary>
        protected virtual void OnDestroyCallback()
        {
        }

        protected void DebugLog(string message)
        {
            if (enableDebugLogging)
            {
                Debug.Log(message);
            }
        }
    }
}
