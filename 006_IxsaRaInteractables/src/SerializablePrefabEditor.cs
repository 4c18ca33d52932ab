/*
 * Saves and restores a group of SerializableGameObject instances in the scene as one EditorData
 * record. Saving rescans the scene for objects whose group matches, collects each object's data
 * and keys it by qualified id. Loading first clears the group: it locks every networked member,
 * destroys them all and waits until each has unregistered. It then recreates instances from the
 * stored items and applies their data. The registry is rebuilt from a scene search before most
 * reads, and the isClearing and isLoading flags stop a load from overlapping a running clear or
 * load.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;

using TelneMex;

namespace IxsaRa.Interactables
{
    public class SerializablePrefabEditor : JsonSerializable
    {
        [System.Serializable]
        public class EditorData
        {
            /// <summary>
            /// One saved object: id is the registry key it was found under in GetData, and FromData
            /// uses that key to route data back to the matching object.
            /// </summary>
            [System.Serializable]
            public class Item
            {
                public string id;
                public SerializableGameObject.GameObjectData data;
            }

            public string id = "";
            public string name = "";
            public List<Item> items = new List<Item>();

            /// <summary>
            /// GetData fills id from GetQualifiedId, so a record that has never been saved or
            /// loaded counts as invalid.
            /// </summary>
            public bool IsValid()
            {
                return id.Length > 0;
            }
        }
        /// <summary>
        /// While true, Save does nothing; SetData with load set clears the flag once that load
        /// finishes, whether or not it succeeded.
        /// </summary>
        public bool waitForData = false;

        public string group = "default";
        /// <summary>
        /// These three flags are inspector triggers: Update runs the matching action once and
        /// resets the flag in the same frame.
        /// </summary>
        public bool saveNow;
        public bool loadNow;
        public bool clearNow;

        public UnityEvent<EditorData> saved = new UnityEvent<EditorData>();
        public UnityEvent<EditorData> loaded = new UnityEvent<EditorData>();
        public UnityEvent cleared = new UnityEvent();

        /// <summary>
        /// Keyed by qualified id, so two objects of the group with the same id make Dictionary.Add
        /// throw during a rescan.
        /// </summary>
        private Dictionary<string, SerializableGameObject> _serializables = new Dictionary<string, SerializableGameObject>();

        public bool isClearing { get; private set; }
        public bool isLoading { get; private set; }

        public bool isBlocked { get { return isClearing || isLoading; } }

        /// <summary>
        /// Each read rescans the whole scene and returns a new list, so callers can change the list
        /// without touching the registry.
        /// </summary>
        public List<SerializableGameObject> serializables 
        { 
            get 
            {
                UpdateRegisteredSerializables();
                return _serializables.Values.ToList();
            } 
        }

        [Header("Debug")]
        [SerializeField]
        private EditorData editorData = new EditorData();
        public string editorDataId { get { return editorData.id; } }

        private void Awake()
        {
            isClearing = false;
            isLoading = false;            
        }

        private void Update()
        {
            if (saveNow)
            {
                Save();
                saveNow = false;
            }

            if (loadNow)
            {
                Load();
                loadNow = false;
            }

            if (clearNow)
            {
                Clear();
                clearNow = false;
            }
        }

        public void Save()
        {
            if (isBlocked || waitForData) return;

            // The JSON string is discarded; the call is made because GetData refreshes editorData,
            // which the saved event then receives.
            ToJson();
            saved?.Invoke(this.editorData);
        }

        public void Load()
        {
            Load(null);
        }

        public void Load(UnityAction<bool> afterLoadAction)
        {
            StartCoroutine(LoadAsync(afterLoadAction));
        }

        /// <summary>
        /// Reports through afterLoadAction instead of a return value: true once the old objects are
        /// gone and the stored items are recreated and applied, false if the clear could not lock
        /// every object.
        /// </summary>
        public IEnumerator LoadAsync(UnityAction<bool> afterLoadAction)
        {
            // A second load while blocked is dropped; afterLoadAction receives false.
            if (isBlocked)
            {
                afterLoadAction?.Invoke(false);
                yield break;
            }

            // Set before the clear starts so isBlocked stays true across both phases; it is
            // cleared inside the callback before objects are recreated.
            isLoading = true;
            yield return ClearAsync(delegate (bool clearSuccess)
            {
                isLoading = false;
                if(clearSuccess)
                {
                    // Objects are created first so FromData has something to apply to; FromData
                    // then matches items against the registry as it currently stands.
                    CreateGameObjectInstances(editorData);
                    FromData(editorData);
                    loaded?.Invoke(editorData);
                }                
                afterLoadAction?.Invoke(clearSuccess);
            });            
        }

        public void Clear()
        {
            Clear(null);
        }

        public void Clear(UnityAction<bool> afterClearAction)
        {            
            StartCoroutine(ClearAsync(afterClearAction));
        }

        /// <summary>
        /// Destruction happens only if every networked object in the group could be locked.
        /// Otherwise nothing is destroyed, any locks gained are released and afterClearAction
        /// receives false. A second call while a clear runs returns at once and never invokes its
        /// callback.
        /// </summary>
        public IEnumerator ClearAsync(UnityAction<bool> afterClearAction)
        {
            if (isClearing) yield break;

            isClearing = true;
            UpdateRegisteredSerializables();

            bool lockSuccess = false;
            yield return TryLockAllRegisteredSerializables((bool success) => lockSuccess = success);            
            if(lockSuccess)
            {
                yield return DestroyAllRegisteredSerializables();
                isClearing = false;
                cleared?.Invoke();
                afterClearAction?.Invoke(true);
            }
            else
            {
                UnlockAllRegisteredSerializables();
                isClearing = false;                
                afterClearAction?.Invoke(false);
            }            
        }

        private void Register(SerializableGameObject serialization)
        {
            // The aboutToBeDestroyed listener lets a destroyed object remove itself, which is what
            // the wait in DestroyAllRegisteredSerializables depends on.
            _serializables.Add(serialization.GetQualifiedId(), serialization);
            serialization.aboutToBeDestroyed?.AddListener(Unregister);
        }

        private void Unregister(SerializableGameObject serialization)
        {
            _serializables.Remove(serialization.GetQualifiedId());
            serialization.aboutToBeDestroyed?.RemoveListener(Unregister);
        }

        private void UnregisterAll()
        {
            // Removes one entry per pass instead of using foreach, because Unregister changes the
            // dictionary and enumerating it while it changes would throw.
            while (_serializables.Count > 0)
                Unregister(_serializables.Values.First());
        }

        private void FindAndRegisterAll()
        {
            // Inactive objects are included, so disabled members of the group are also saved and
            // cleared; objects of other groups are ignored.
            SerializableGameObject[] sceneSerializables = GameObject.FindObjectsByType<SerializableGameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (SerializableGameObject serialization in sceneSerializables)
            {
                if(serialization.group == group)
                {
                    Register(serialization);
                }
            }
        }

        private void UpdateRegisteredSerializables()
        {
            // Dropping everything first detaches the old listeners and avoids duplicate-key errors
            // when the same objects are found again.
            UnregisterAll();
            FindAndRegisterAll();
        }

        public static void CreateGameObjectInstances(EditorData creationData)
        {
            foreach (var item in creationData.items)
            {
                SerializableGameObject.CreateInstance(item.data);
            }
        }

        private IEnumerator DestroyAllRegisteredSerializables()
        {
            // Iterates over a copy because Unregister removes entries during the loop.
            foreach (var serializable in _serializables.Values.ToList())
            {
                // Objects that never became active get no destroy callback, so they are
                // unregistered here.
                if (!serializable.gameObject.activeInHierarchy)
                    Unregister(serializable);
                Destroy(serializable.gameObject);
            }
            // Unity destroys objects at the end of the frame, so this waits until the registry is
            // empty, which relies on the listeners added in Register.
            yield return new WaitUntil(() => _serializables.Count == 0);
        }

        /// <summary>
        /// Polls once per frame, requesting a lock for each networked object that is neither locked
        /// by this peer nor awaiting an answer; objects without a NetworkObject are skipped. After
        /// a refusal no new requests are made, but the loop runs on until pending answers arrive,
        /// then unlocks and reports false. Example: with three objects and the second refused, the
        /// other two still answer, are unlocked, and callback(false) runs.
        /// </summary>
        private IEnumerator TryLockAllRegisteredSerializables(UnityAction<bool> callback)
        {
            bool allLocked = false;
            List<NetworkObject> waitingForLock = new List<NetworkObject>();
            bool lockFailed = false;

            while (!allLocked)
            {
                if (lockFailed && waitingForLock.Count == 0)
                    break;

                foreach(SerializableGameObject serializable in _serializables.Values)
                {
                    NetworkObject networkObject = serializable.GetComponent<NetworkObject>();
                    if (networkObject == null || waitingForLock.Contains(networkObject) || networkObject.IsLockedByMe() || lockFailed)
                        continue;
                    waitingForLock.Add(networkObject);

                    networkObject.Lock(delegate(bool success){
                        if(!success) lockFailed = true;
                        waitingForLock.Remove(networkObject);
                    });
                }
                // Requests answered inside Lock itself are already gone from the list, so if every
                // answer comes at once the loop ends after one frame.
                allLocked = (waitingForLock.Count == 0);
                yield return 0;
            }
            if (lockFailed) UnlockAllRegisteredSerializables();
            callback(!lockFailed);
        }

        private void UnlockAllRegisteredSerializables()
        {
            foreach (SerializableGameObject serializable in _serializables.Values)
            {
                NetworkObject networkObject = serializable.GetComponent<NetworkObject>();
                if (networkObject != null && networkObject.IsLockedByMe())
                    networkObject.Unlock();
            }
        }

        public override string ToJson()
        {
            return JsonUtility.ToJson(GetData());
        }

        /// <summary>
        /// Rescans before applying so items reach objects that exist now; unlike Load, nothing is
        /// cleared or created.
        /// </summary>
        public override void FromJson(string json)
        {
            UpdateRegisteredSerializables();
            editorData = JsonUtility.FromJson<EditorData>(json);
            FromData(editorData);
        }

        public void FromData(EditorData creationData)
        {
            id = creationData.id;
            
            foreach (var item in creationData.items)
            {
                // Items whose key has no registered object are skipped without notice.
                if (_serializables.TryGetValue(item.id, out SerializableGameObject serialization) && serialization.group == group)
                    serialization.FromJson(JsonUtility.ToJson(item.data));
            }
        }

        public void SetData(EditorData data, bool load = true)
        {
            editorData = data;
            if (load)
            {
                // A callback is passed only when waitForData is set; it clears the flag after the
                // load whatever the result, so Save can run again.
                UnityAction<bool> unblockOnLoaded = waitForData ? delegate (bool success) { waitForData = false; } : (UnityAction<bool>) null;
                Load(unblockOnLoaded);
            }
        }

        public EditorData GetData()
        {
            UpdateRegisteredSerializables();

            editorData.items.Clear();
            editorData.id = GetQualifiedId();
            foreach (var item in _serializables)
            {
                editorData.items.Add(new EditorData.Item() { id = item.Key, data = item.Value.GetData() });
            }
            // Returns the stored instance itself, not a copy, so the record given to saved or to
            // callers changes on the next GetData.
            return editorData;
        }
    }
}
