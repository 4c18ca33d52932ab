using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace TelneMex
{
    /// <summary>
    /// Contract for one synced property value, with a dirty flag, string and JSON forms, and change
    /// listeners.
    /// </summary>
    public interface INetworkProperty
    {
        // writes just the value staged for update into the writer, no headers or anything
        void WriteWithIndexIfChanged(ushort index, NetworkWriter writer);

        // Reads from the bytesfrom the reader (which has no index, but might incorporate time)
        // and updates the property to this value if allowed.
        void Read(NetworkReader reader);
 
        // returns if the value of this property has changed since the last call to WriteUpdates
        bool IsDirty();

        // returns if the value of this property is of its initial value (can't be changed)
        bool IsInitialValue();

        /// <summary>
        /// Whether the value is kept beyond the current session.
        /// </summary>
        bool IsPersistent();

        // Writes a SetPropertyMessage into the connection to update the given property index of the
        // object with the given id.
        void SendSetPropertyMessage(
            INetworkConnection connection, uint id, ushort index);

        /// <summary>
        /// Restores the initial value.
        /// </summary>
        void Reset();
        string GetAsString();
        void SetFromString(string s);
        JToken GetAsJson();
        /// <summary>
        /// Propagate variants send the value to peers, while SetFromString only sets it locally.
        /// </summary>
        void PropagateFromJson(JToken json);
        void PropagateFromString(string s);
        string GetTypeName();
        AggregateType GetAggregateType();

        void AddValueChangedListener(UnityAction a);
        void RemoveValueChangedListener(UnityAction a);
    }

}
