using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TelneMex
{
    /// <summary>
    /// Syncs a reference to another NetworkObject by id, resolving it on arrival even when the
    /// target shows up later.
    /// </summary>
    public class NetworkObjectReferenceProperty : SettableNetworkProperty<NetworkObject>
    {
        protected NetworkObject value;
        protected uint valueId;
        protected bool updated;
        private NetworkObjectSerializer nobjSerializer;
        /// <summary>
        /// Assigns through the out parameter and also returns the same instance.
        /// </summary>
        static private NetworkObjectSerializer CreateSerializer(NetworkObject _self, out NetworkObjectSerializer serializer)
        {
            serializer = NetworkObjectSerializer.GetInstance(_self.connection);
            return serializer;
        }

        public NetworkObjectReferenceProperty(NetworkObject _self) : base(CreateSerializer(_self, out NetworkObjectSerializer s))
        {
            nobjSerializer = s;
        }

        public override void Read(NetworkReader reader)
        {
            // A null result, meaning id 0, is ignored, so a received null does not clear the
            // current reference.
            nobjSerializer.readAsync(reader, (NetworkObject reference) => {
                if (reference != null)
                {
                    SetValue(reference);
                }
            });
        }

        public virtual void Set(NetworkObject v)
        {
            value = v;
            // Caches the id so a later check can tell when the same object has been given a new
            // id.
            valueId = v ? v.id : 0;
            updated = true;
        }

        // Set the NetworkObject reference from an existing NetworkObject
        public void SetIfChanged(NetworkObject v)
        {
            if (!(EqualityComparer<NetworkObject>.Default.Equals(value, v)
                && valueId == (v ? v.id : 0)))
            {
                // A null v clears the reference; a zero id is skipped so a reference is not set before the
                // target has an id.
                if (!v || v.id != 0) {
                    Set(v);
                }
            }
        }

        public override void WriteWithIndexIfChanged(ushort index, NetworkWriter writer)
        {
            // A reference with id 0 is held back and stays dirty until it is set again.
            if (updated && valueId != 0)
            {
                WriteIndex(index, writer);
                WriteValue(value, writer);
                updated = false;
            }
        }

        public NetworkObject Get() => value;

        public override void SetValue(NetworkObject v)
        {
            Set(v);
        }

        public override bool IsDirty() => updated;

        public override void SendSetPropertyMessage(INetworkConnection connection, uint id, ushort index)
        {
            updated = false;
            connection.SendSetPropertyMessage<NetworkObject>(id, index, value, serializer);
        }

        public override void Reset()
        {
            updated = true;
        }

        /// Set the reference from the ID of another NetworkObject
        public override void SetFromString(string v)
        {
            updated = true;
            SetValue(serializer.FromString(v));
        }

        // Don't entirely like this API: seems non-orthogonal for all NetworkProperty types to bring back 
        // the object itself this way, especially in the Reference case (which, by definition, will name
        // another whole object). But Unity's bindings really don't want to RTFM and will needs property setters
        // to return objects as above; so let's just return a string. (!!!)
        public override string GetAsString()
        {
            return serializer.ToString(value);
        }
    }
}
