/*
 * Works out whether a property is dirty by comparing the current GetValue() with the value last
 * sent by SendSetPropertyMessage. Subclasses supply GetValue and SetValue. Reset forgets the sent
 * value, so the next check reports dirty. JSON input and output go through the serializer's string
 * form.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace TelneMex
{
    public abstract class ChangeDetectingNetworkProperty<T> : SettableNetworkProperty<T>
    {
        private T lastValue;
        private bool hasLastValue = false;

        public ChangeDetectingNetworkProperty(ISerializer<T> serializer = null) : base(serializer)
        {
        }

        public abstract T GetValue();

        public override bool IsDirty()
        {
            var value = GetValue();
            // Until a value has been sent, or after Reset, hasLastValue is false and the property
            // counts as dirty whatever its value. For example, the first call on a new instance
            // returns true.
            if (hasLastValue && EqualityComparer<T>.Default.Equals(value, lastValue))
            {
                return false;
            }
            return true;
        }

        public override void WriteWithIndexIfChanged(ushort index, NetworkWriter writer)
        {
            if (IsDirty())
            {
                WriteIndex(index, writer);
                WriteValue(GetValue(), writer);
            }
        }

        public override void SendSetPropertyMessage(INetworkConnection connection, uint id, ushort index)
        {
            var value = GetValue();
            // Keeps the snapshot that IsDirty compares against. Only this method updates it.
            hasLastValue = true;
            lastValue = value;
            connection.SendSetPropertyMessage<T>(id, index, value, serializer);
        }

        public override void Reset()
        {
            hasLastValue = false;
        }

        public override JToken GetAsJson() {
            Debug.LogWarning("SetFromJson not implemented for " + this.GetType().Name + ", going via string.");
            // Uses the current value.
            return JToken.FromObject(serializer.ToString(GetValue()));
        }
        public override void PropagateFromJson(JToken json) {
            Debug.LogWarning("SetFromJson not implemented for " + this.GetType().Name + ", going via string.");
            SetValue(serializer.FromString(json.ToString()));
        }
        public override void PropagateFromString(string s) {
        }

    }
}
