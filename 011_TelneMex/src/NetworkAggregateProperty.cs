using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TelneMex {
/// <summary>
/// Each client sends only its own contribution (ownValue); value is the aggregate the server
/// returns, set through SetValue.
/// </summary>
public class NetworkAggregateProperty<T> : SettableNetworkProperty<T> {
    protected T value;
    protected bool updated;
    protected Action<T> setter;
    protected AggregateType aggregateType;
    protected T ownValue;

    public NetworkAggregateProperty(Action<T> _setter, AggregateType _aggregateType = AggregateType.SUM, ISerializer<T> serializer = null) : base(serializer) {
        setter = _setter;
        aggregateType = _aggregateType;
        // Aggregates are not saved to JSON by default.
        isPersistent = false;
    }

    public NetworkAggregateProperty(Action<T> _setter, T initialValue, AggregateType _aggregateType = AggregateType.SUM, ISerializer<T> serializer = null) : base(serializer) {
        setter = _setter;
        aggregateType = _aggregateType;
        ownValue = initialValue;
        // A starting contribution is marked dirty so that it is sent.
        updated = true;
        isPersistent = false;
    }

    // Set the own value in this aggregate
    public void Set(T v) {
        ownValue = v;
        updated = true;
    }

    // Set the own value in this aggregate but only if it has changed
    public void SetIfChanged(T v) {
        if (!(EqualityComparer<T>.Default.Equals(ownValue, v))) {
            Set(v);
        }
    }

    /// <summary>
    /// Returns the aggregate, not the value set through Set.
    /// </summary>
    public T Get() => value;

    public override void SetValue(T v) {
        value = v;
        if (setter == null) {
            throw new Exception("No setter");
        }
        setter(v);
    }

    public override bool IsDirty() => updated;
    // aggregate properties never are the initial value; as they are calculated server-side only
    public override bool IsInitialValue() {
        return false;
    }

    public override void SendSetPropertyMessage(INetworkConnection connection, uint id, ushort index) {
        updated = false;
        // Sends ownValue, not the received aggregate.
        connection.SendSetPropertyMessage<T>(id, index, ownValue, serializer);
    }

    public override void WriteWithIndexIfChanged(ushort index, NetworkWriter writer) {
        if (updated) {
            WriteIndex(index, writer);
            WriteValue(ownValue, writer);
            updated = false;
        }
    }

    public override void Reset() {
        updated = true;
    }

    /// Set the value from a string.
    /// Parsing it is up to the serializer.
    public override void SetFromString(string v) {
        Set(serializer.FromString(v));
    }

    /// Get the value as a string.
    /// Serializing it is up to the serializer.
    public override string GetAsString() {
        return serializer.ToString(value);
    }

    public override AggregateType GetAggregateType() {
        return aggregateType;
    }
}
}
