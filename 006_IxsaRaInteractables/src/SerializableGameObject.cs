/*
 * Saves and restores a prefab instance as JSON: its id, group, prefab name and the TransformData
 * of the SerializableTransform components found under it. GetData and FromData each rebuild a map
 * from qualified id to the JsonSerializable components returned by GetComponentsInChildrenUntil.
 * They then read from or write to those components, matching saved items by that id.
 * CreateInstance loads the prefab by name from Resources, instantiates it and applies the data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Interactables
{
    public class SerializableGameObject : JsonSerializable
    {
        public string group = "default";
        public string prefabName = "";

        /// <summary>
        /// Keyed by GetQualifiedId. Dictionary.Add throws if two components produce the same id.
        /// </summary>
        private Dictionary<string, JsonSerializable> jsonSerializables = new();
        
        public UnityEvent<SerializableGameObject> aboutToBeDestroyed = new UnityEvent<SerializableGameObject>();
        
        [Header("Debug")]
        [SerializeField] private GameObjectData gameObjectData = new GameObjectData();
        
        [System.Serializable]
        public class GameObjectData
        {
            [System.Serializable]
            public class Item
            {
                public string id;
                public SerializableTransform.TransformData data;
            }
            
            public string id = "";
            public List<Item> items = new List<Item>(); 
            public string group = "";
            public string prefabName = "";
        }

        void Start()
        {
            // GetQualifiedId appends a new Guid on each call while enforceUniqueID is set. The id
            // is therefore fixed once here and the flag cleared, so later calls return the same
            // value.
            id = GetQualifiedId();
            name = id;
            enforceUniqueID = false;
        }
        
        private void OnDestroy()
        {
            aboutToBeDestroyed.Invoke(this);
        }

        public static SerializableGameObject CreateInstance(string json) => CreateInstance(JsonUtility.FromJson<GameObjectData>(json));
        public static SerializableGameObject CreateInstance(GameObjectData creationData)
        {
            var instance = Instantiate(Resources.Load<GameObject>(creationData.prefabName)).GetComponent<SerializableGameObject>();
            instance.FromData(creationData);
            // Cleared before Start runs, so Start keeps the loaded id instead of appending a Guid
            // to it.
            instance.enforceUniqueID = false;

            return instance;
        }

        private void UpdateObservedSerializables()
        {
            jsonSerializables.Clear();
            foreach(var serializable in gameObject.GetComponentsInChildrenUntil<JsonSerializable, SerializableGameObject>(this))
                jsonSerializables.Add(serializable.GetQualifiedId(), serializable);
        }
        
        private void UpdateItemsFromData()
        {
            foreach (var item in gameObjectData.items)
            {
                // Saved items with no matching component are skipped. Matches get their
                // TransformData passed back as JSON.
                if (jsonSerializables.TryGetValue(item.id, out var value))
                    value.FromJson(JsonUtility.ToJson(item.data));
            }
        }
        
        public override void FromJson(string json)
        {
            UpdateObservedSerializables();
            // Unlike FromData, this keeps the current id, group and prefab name and only restores
            // the items.
            gameObjectData = JsonUtility.FromJson<GameObjectData>(json);
            UpdateItemsFromData();
        }

        public void FromData(GameObjectData data)
        {
            UpdateObservedSerializables();
            gameObjectData = data;
            id = data.id;
            group = data.group;
            prefabName = data.prefabName;
            name = GetQualifiedId();
            UpdateItemsFromData();
        }

        public override string ToJson()
        {
            return JsonUtility.ToJson(GetData());
        }

        public GameObjectData GetData()
        {
            UpdateObservedSerializables();
            // A fresh object is built on each call, so items from earlier calls do not accumulate.
            gameObjectData = new GameObjectData();
            gameObjectData.id = GetQualifiedId();
            gameObjectData.group = group;
            gameObjectData.prefabName = prefabName;
            
            foreach (var serializable in jsonSerializables)
            {
                // Only SerializableTransform components are saved; other JsonSerializable types
                // found are left out.
                if (serializable.Value is SerializableTransform serializableTransform)
                {
                    gameObjectData.items.Add(new GameObjectData.Item()
                    {
                        id = serializable.Key,
                        data = serializableTransform.GetData()
                    });
                }
            }
            
            return gameObjectData;
        }

        public override string GetQualifiedId()
        {
            // Prefers the prefab name over the object name. For example, prefab Chair with an
            // empty id yields "[SerializableGameObject] Chair".
            var name = prefabName.Length > 0 ? prefabName : this.name;
            return (id.Length == 0 ? "[" + GetType().Name + "] " + name : id) + (enforceUniqueID ? " (Guid " + GenerateGuid() + ")" : "");
        }
    }
}
