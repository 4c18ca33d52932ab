using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine.Events;

namespace TelneMex
{
    /// A NetworkProperty that can be set to a value.
    public class NetworkProperty<T> : SettableNetworkProperty<T>
    {
        protected T value;
        protected T defaultValue;
        protected bool updated;
        private Action<T> setter;

        public NetworkProperty(Action<T> _setter, ISerializer<T> serializer = null) : base(serializer) {
            setter = _setter;
        }

        /// <summary>
        /// Default equals the starting value, so IsInitialValue holds until the value changes; the
        /// flag makes the first value be sent.
        /// </summary>
        public NetworkProperty(Action<T> _setter, T initialValue, ISerializer<T> serializer = null) : base(serializer) {
            defaultValue = value = initialValue;
            updated = true;
            setter = _setter;
        }

        // Set the value; marks this property as updated[sendable]
        public void Set(T v) {
            value = v;
            updated = true;
            // Throws if setter is null, unlike SetValue, which first stores the value and then
            // throws a clearer error.
            setter(v);
            if (onValueChanged != null) {
                onValueChanged.Invoke();
            }
        }

        // Set the value but only if the value has changed
        public void SetIfChanged(T v) {
            if (!(EqualityComparer<T>.Default.Equals(value, v))) {
                Set(v);
            }
        }

        public T Get() => value;

        /// <summary>
        /// The path for received values: it applies the value and clears dirty so it is not sent
        /// back.
        /// </summary>
        public override void SetValue(T v) {
            value = v;
            if (setter == null) {
                throw new Exception("No setter");
            }
            updated = false;
            setter(v);
            if (onValueChanged != null) {
                onValueChanged.Invoke();
            }
        }

        public override bool IsDirty() => updated;

        public override bool IsInitialValue() {
            return EqualityComparer<T>.Default.Equals(value, defaultValue);
        }

        public override void SendSetPropertyMessage(INetworkConnection connection, uint id, ushort index) {
            updated = false;
            connection.SendSetPropertyMessage<T>(id, index, value, serializer);
        }

        public override void WriteWithIndexIfChanged(ushort index, NetworkWriter writer) {
            if (updated)
            {
                WriteIndex(index, writer);
                WriteValue(value, writer);
                updated = false;
            }
        }

        public override void Reset() {
            updated = true;
        }

        /// <summary>
        /// Set the value from a given string.
        /// Deserializing is up to the serializer, and then it is propagated as normal 
        /// (this is a convenience method, to be used for example for binding the value
        /// to a UI input element.
        public override void SetFromString(string v) {
            Set(serializer.FromString(v));
        }

        /// <summary>
        /// Get the value as a string.
        /// Serializing is up to the serializer.
        public override string GetAsString() {
            return serializer.ToString(value);
        }

        public override JToken GetAsJson() {
            return serializer.ToJson(value);
        }

        /// Set the value from a JSON object
        /// Serializing it is up to the serializer.
        public override void PropagateFromJson(JToken json) {
            // Goes through Set, so values loaded from JSON are marked dirty and sent.
            Set(serializer.FromJson(json));
        }

        /// Set the value from a string; a convenience method nominally
        /// for setting properties bound to a node (in node.js), which
        /// has to provide all parameters as strings.
        /// Serializing it is up to the serializer.
        public override void PropagateFromString(string s) {
            Set(serializer.FromString(s));
        }
    }
}
