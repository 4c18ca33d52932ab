/*
 * A MonoBehaviour that holds an ordered, named list of network properties for one networked object
 * and moves their values between the scene, the network and JSON. A property's position in the
 * list is its wire index, so AddProperty calls must happen in the same order on every peer.
 * UpdateNetworkProperties reports dirty properties to the connection. WriteProperties and
 * ReadProperties stream index/value pairs, and the transform methods stream the connection's
 * transform entries under a single timestamp. ToJson and FromJson save and rebuild object trees
 * from prefabs chosen by type name, recursing through children.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace TelneMex {
public class PropertyObject : MonoBehaviour, IFixture {
    /// <summary>
    /// Zero means no id has been assigned yet. UpdateNetworkProperties reports nothing while the id
    /// is zero.
    /// </summary>
    [SerializeField][HideInInspector] internal uint id;
    [HideInInspector] public string networkName;
    public NetworkProperty<string> uid;

    internal INetworkConnection _connection;
    public INetworkConnection connection {
        get {
            // Resolved lazily, on first use, to the shared NetworkConnectionBase instance unless
            // it was set earlier.
            if (_connection == null) {
                _connection = NetworkConnectionBase.GetInstance();
            }
            return _connection;
        }
    }

    /// <summary>
    /// These two lists run in parallel: index i in both refers to the same property, and i is the
    /// wire index used by WriteProperties and ReadProperties.
    /// </summary>
    internal List<INetworkProperty> networkProperties = new List<INetworkProperty>();
    internal List<string> networkPropertyNames = new List<string>();

    public uint GetId() {
        return id;
    }

    public virtual GameObject GetSlot() {
        return this.gameObject;
    }

    // If you are overriding Teardown, remember to call this base class method!
    public virtual void Teardown() {
        // Unregisters only when a non-empty uid exists, since the uid setter registers only
        // non-empty values.
        if (uid != null && !string.IsNullOrEmpty(uid.Get())) {
            Fixture.UnregisterFixture(uid.Get(), this);
        }
    }

    public virtual async Task Delete() {
    }

    protected virtual void Awake() {
        // The setter runs on every Set or SetValue of uid. A null or empty uid is ignored.
        // Otherwise the GameObject is renamed to the uid and registered as a fixture under it. uid
        // uses the constructor without an initial value, so it is not dirty until first set.
        AddProperty("uid", uid = new NetworkProperty<string>(newUid => {
            if (!string.IsNullOrEmpty(newUid)) {
                if (!string.IsNullOrEmpty(uid.Get())) {
                    Fixture.UnregisterFixture(uid.Get(), this);
                }
                this.gameObject.name = newUid;
                Fixture.RegisterFixture(newUid, this);
            }
        }));
    }

    public void IterateNetworkProperties(Action<string, INetworkProperty> callback)
    {
        // Stops at the shorter list, so lists of different lengths cannot be indexed past their
        // end.
        for (int count = Math.Min(networkProperties.Count, networkPropertyNames.Count), i = 0; i < count; i++)
        {
            var name = networkPropertyNames[i];
            var property = networkProperties[i];
            callback(name, property);
        }
    }

    /// <summary>
    /// Get the index of a network property by its name.
    /// </summary>
    protected int GetPropertyIndexByName(string propertyName)
    {
        // Linear search. If a name appears twice, the first match wins.
        for (int i = 0; i < networkPropertyNames.Count; i++)
        {
            if (networkPropertyNames[i] == propertyName)
            {
                return i;
            }
        }
        return -1; // Not found
    }

    /// <summary>
    /// Get a network property by its name.
    /// </summary>
    protected INetworkProperty GetNetworkPropertyByName(string propertyName)
    {
        int index = GetPropertyIndexByName(propertyName);
        if (index < 0)
        {
            return null; // Not found
        }
        return networkProperties[index];
    }

    /// <summary>
    /// Gets a network property value as a string. If value is String, returns value exactly;
    /// otherwise returns JSON.
    /// </summary>
    public string GetPropertyValueAsString(string propertyName)
    {
        var prop = GetNetworkPropertyByName(propertyName);
        if (prop == null)
        {
            return null;
        }
        // Returns null for an unknown name. Otherwise it returns whatever the property's
        // GetAsString gives, which in the base class is a placeholder text.
        return prop.GetAsString();
    }

    /// <summary>
    /// Sets a network property value from a string.
    /// </summary>
    public void SetPropertyValueFromString(string propertyName, string value)
    {
        var prop = GetNetworkPropertyByName(propertyName);
        if (prop == null)
        {
            Debug.LogWarning("No property named " + propertyName + " found.");
            return;
        }

        // NetworkProperty routes this to Set, which marks the property dirty. The base class
        // implementation does nothing.
        prop.PropagateFromString(value);
    }

    /// <summary>
    /// Adds a UnityAction to be called when a network property value changes.
    /// </summary>
    public void AddPropertyValueChangedListener(string propertyName, UnityAction action)
    {
        var prop = GetNetworkPropertyByName(propertyName);
        if (prop == null)
        {
            Debug.LogWarning("No property named " + propertyName + " found.");
            return;
        }

        // The property creates its UnityEvent on the first listener added.
        prop.AddValueChangedListener(action);
    }

    /// <summary>
    /// Removes a UnityAction from the network property value changed event.
    /// </summary>
    public void RemovePropertyValueChangedListener(string propertyName, UnityAction action)
    {
        var prop = GetNetworkPropertyByName(propertyName);
        if (prop == null)
        {
            Debug.LogWarning("No property named " + propertyName + " found.");
            return;
        }

        prop.RemoveValueChangedListener(action);
    }

    /// <summary>
    /// There is no duplicate check. A repeated name gets a new wire index, but lookups by name only
    /// find the first one.
    /// </summary>
    public void AddProperty(string name, INetworkProperty property) {
        networkProperties.Add(property);
        networkPropertyNames.Add(name);
    }

    internal void SetNetworkPropertyFromReader(ushort index, NetworkReader reader) {
        // An out-of-range index is treated like a missing property and is logged rather than
        // thrown.
        var prop = index < networkProperties.Count ? networkProperties[index] : null;
        if (prop == null) {
            Debug.LogError("SetNetworkPropertyFromReader: property " + index + " not found.");
            return;
        }
        prop.Read(reader);
    }

    internal virtual string GetTypeName() {
        return this.GetType().Name;
    }

    protected virtual void AddChild(PropertyObject child, bool worldPositionStays = false) {
        child.gameObject.transform.SetParent(this.gameObject.transform, worldPositionStays);
    }

    internal virtual void ApplyParent(PropertyObject p, bool worldPositionStays = false) {
        // GetParent<PropertyObject> skips plain GameObjects and returns the nearest PropertyObject
        // ancestor.
        var oldParent = GetParent<PropertyObject>()?.transform;
        var newParent = p.transform;
        if (oldParent == newParent) {
            return;
        }
        var oldLocalToWorld = oldParent ? oldParent.localToWorldMatrix : Matrix4x4.identity;
        var newWorldToLocal = newParent ? newParent.worldToLocalMatrix : Matrix4x4.identity;
        // Maps coordinates from the old parent's space into the new parent's space, with identity
        // standing in for world space when there is no old parent. For example, with the old
        // parent at x=2 and the new one at x=5 (no rotation or scale), the offset is a translation
        // of -3.
        var worldOffset = newWorldToLocal * oldLocalToWorld;
        if (worldPositionStays) {
            // Only when the world position is kept does the connection receive the offset, keyed
            // by this object's id.
            connection.ApplyTransformOffset(id, worldOffset);
        }
        // The new parent performs the reparenting, so a subclass's AddChild override applies.
        p.AddChild(this, worldPositionStays);
    }

    public GameObject GetParent() {
        return gameObject.transform.parent?.gameObject;
    }

    /// <summary>
    /// Starts at the direct parent, not at this object. Returns default(T) (null for reference
    /// types) if no ancestor has a T.
    /// </summary>
    public T GetParent<T>() {
        var p = gameObject.transform.parent?.gameObject;
        while (p != null) {
            var obj = p.GetComponent<T>();
            if (obj != null) {
                return obj;
            }
            p = p.transform.parent?.gameObject;
        }
        return default(T);
    }

    internal void UpdateNetworkProperties() {
        // Objects without an assigned id report no changes.
        if (id > 0) {
            for (ushort i = 0; i < networkProperties.Count; i++) {
                var prop = networkProperties[i];
                if (prop.IsDirty()) {
                    // The ushort loop index is passed as the property's wire index.
                    connection.RegisterChange(id, i, prop);
                }
            }
        }
    }

    internal void WriteProperties(NetworkWriter writer) {
        for (ushort i = 0; i < networkProperties.Count; i++) {
            // Each property decides whether to emit its varuint index plus value. Unchanged
            // properties write nothing.
            networkProperties[i].WriteWithIndexIfChanged(i, writer);
        }
    }

    internal void ReadProperties(NetworkReader reader) {
        // The stream is a run of (varuint index, value) pairs until the reader is exhausted,
        // matching WriteProperties.
        while (reader.Remaining > 0) {
            var rawIndex = Compression.DecompressVarUInt(reader);
            // An unknown index stops the read, and the rest of the stream is left unread.
            if (rawIndex >= (ulong)networkProperties.Count) {
                Debug.LogError("ReadProperties: property " + rawIndex + " not found.");
                return;
            }
            ushort i = (ushort)rawIndex;
            networkProperties[i].Read(reader);
        }
    }

    internal void WriteTransforms(NetworkWriter writer, double timestamp) {
        // Layout: a varuint count, then, only when the count is above zero, a double timestamp
        // followed by each transform's data. A null dictionary is written as count 0.
        var dict = connection.GetTransforms(id);
        if (dict == null) {
            Compression.CompressVarUInt(writer, 0);
            return;
        }
        Compression.CompressVarUInt(writer, (uint)dict.Count);
        if (dict.Count > 0) {
            writer.WriteDouble(timestamp);
            foreach (var (i, prop) in dict) {
                prop.Write(writer);
            }
        }
    }

    internal virtual void CreateNeccessaryTransforms(int count) {
        throw new NotImplementedException("CreateNeccessaryTransforms not implemented for " + GetTypeName() + "; please override");
    }

    internal void ReadTransforms(NetworkReader reader, ushort owner) {
        // Mirrors WriteTransforms: a zero count carries no timestamp, so nothing more is read.
        ulong totalCount = Compression.DecompressVarUInt(reader);
        if (totalCount == 0) {
            return;
        }
        var timestamp = reader.ReadDouble();
        var dict = connection.GetTransforms(id);
        // No transforms are registered yet, so the subclass creates enough for the announced
        // count, and then the dictionary is fetched again.
        if (dict == null) {
            CreateNeccessaryTransforms((int)totalCount);
            dict = connection.GetTransforms(id);
        }
        for (var transformReadCount = 0u; transformReadCount < totalCount; transformReadCount++) {
            var i = (int)Compression.DecompressVarUInt(reader);
            // An index past the current count grows the set to index+1. For example, index 4 with
            // 3 entries asks for 5.
            if (i >= dict.Count) {
                CreateNeccessaryTransforms(i + 1);
            }
            if (dict.ContainsKey((uint)i)) {
                var prop = dict[(uint)i];
                prop.Read(reader, timestamp, owner);
            } else {
                Debug.LogError("ReadTransforms: Transform #" + i + " not registered.");
            }
        }
    }

    protected virtual void ToJSONExtra(JObject config) {
    }
    protected virtual void FromJSONExtra(JObject config) {
    }

    public string ToJsonString(int depth, string parentId = null) {
        JObject o = ToJson(depth);
        if (parentId != null) {
            o["parent"] = parentId;
        }
        return JsonConvert.SerializeObject(o, JsonSerializationSettings.jsonSettings);
    }

    public JObject ToJson(int depth)
    {
        // Starts from an empty object built with the shared JSON serializer.
        JObject config = JObject.FromObject(new { }, JsonSerializationSettings.jsonSerializer);

        // add Id
        if (uid.Get() != null) {
            config["id"] = uid.Get();
        }
        // add type
        config["type"] = networkName;
        config["uid"] = this.gameObject.name;
        ToJSONExtra(config);
        IterateNetworkProperties((name, prop) => {
            // Saves only persistent properties whose value differs from their initial value, and
            // only when GetAsJson returns something.
            if (prop.IsPersistent() && !prop.IsInitialValue()) {
                JToken j = prop.GetAsJson();
                if (j != null) {
                    config[name] = j;
                }
            }
        });
        // Depth 1 stops at this object. Depth 0 or below recurses without limit, because
        // decrementing never reaches 1. Depth 3 includes children and grandchildren.
        if (depth <= 0 || depth > 1) {
            var list = new List<JObject>();
            SerializeChildrenInto(GetSlot().transform, list, depth - 1);
            if (list.Count > 0) {
                config["children"] = new JArray(list);
            }
        }

        return config;
    }

    public static void SerializeChildrenInto(Transform parent, List<JObject> defs, int depth) {
        foreach (Transform child in parent) {
            NetworkObject no = child.GetComponent<NetworkObject>();
            // Only direct children with a NetworkObject are added, excluding those linked from an
            // ancestor or marked local-only. Deeper levels come from each child's own ToJson call.
            if (no != null && no.registrationMode != NetworkRegistrationMode.LinkFromAncestor && no.registrationMode != NetworkRegistrationMode.LocalOnly) {
                defs.Add(no.ToJson(depth));
            }
        }
    }

    public static PropertyObject FromJson(string type, GameObject parent, JObject config, List<PropertyObject> list) {
        // The type name is resolved to a prefab. An unknown type returns null, and nothing is
        // instantiated.
        GameObject prefab = GetPrefab(type);
        if (prefab == null) {
            return null;
        }
        GameObject o = GameObject.Instantiate(prefab);
        var noTest = o.GetComponent<NetworkObject>();
        if (noTest) {
            // Objects rebuilt from JSON are marked as persisting at scene level.
            noTest.persistenceLevel = PersistenceLevel.Scene;
        }
        var po = o.GetComponent<PropertyObject>();
        if (po == null) {
            Debug.LogError("Prefab is not a PropertyObject: " + type);
            GameObject.Destroy(o);
            return null;
        }

        // The config must contain a "type" entry.
        po.networkName = config["type"].ToString();
        po.FromJSONExtra(config);
        // The name comes from "uid" when present, and otherwise from "id".
        if (config["uid"] != null) {
            o.gameObject.name = config["uid"].ToString();
        } else {
            o.gameObject.name = "Object #" + config["id"]?.ToString();
        }

        po.IterateNetworkProperties((name, prop) => {
            JToken value = config[name];
            // Only keys present in the config are applied, each through the property's
            // PropagateFromJson.
            if (value != null) {
                prop.PropagateFromJson(value);
            }
        });

        var slot = po.GetSlot();

        // Handle children
        if (config.TryGetValue("children", out JToken children) && children is JArray children_arr) {
            var arr_defs = children_arr.ToObject<List<JObject>>();
            if (slot == null) {
                slot = parent;
            }
            PropertyObject.InstantiateFromListJObject(arr_defs, slot, list);
        }

        // A PropertyObject parent attaches the object through its AddChild. Any other parent gets
        // a plain SetParent that keeps the local transform.
        var parentPo = parent.GetComponent<PropertyObject>();
        if (parentPo != null) {
            parentPo.AddChild(po);
        } else {
            o.transform.SetParent(parent.transform, false);
        }

        // outlist collects every object built, with children ahead of their parent.
        list.Add(po);
        return po;
    }

    public static void InstantiateFromListJObject(List<JObject> list, GameObject parent, List<PropertyObject> outlist) {
        foreach (var subObj in list) {
            FromJson(subObj["type"].ToString(), parent, subObj, outlist);
        }
    }

    public static List<PropertyObject> InstantiateFromJArray(JArray list, GameObject parent, List<PropertyObject> outlist) {
        List<PropertyObject> newObjs = new List<PropertyObject>();
        foreach (JToken defn in list) {
            string typ = defn["type"].ToString();
            // newObjs holds only the top-level results, including nulls for unknown types. outlist
            // still receives every object built.
            newObjs.Add(FromJson(typ, parent, defn as JObject, outlist));
        }
        return newObjs;
    }

    internal static GameObject GetPrefab(string prefabName) {
        return PrefabList.GetPrefabByName(prefabName);
    }
    /// <summary>
    /// These explicit interface members forward to the MonoBehaviour's own members.
    /// </summary>
    GameObject IFixture.gameObject => gameObject;

    T IFixture.GetComponent<T>() => GetComponent<T>();

    T[] IFixture.GetComponents<T>() => GetComponents<T>();

    Transform IFixture.transform => transform;

    string IFixture.name { get => name; set => name = value; }
}
}
