using System;
using System.Numerics;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace TelneMex
{
    /// <summary>
    /// Base for typed properties; when no serializer is given, the registered default for T is
    /// used.
    /// </summary>
    public abstract class SettableNetworkProperty<T> : INetworkProperty
    {
        /// <summary>
        /// Persistent by default; subclasses clear this to leave values out of JSON.
        /// </summary>
        public bool isPersistent = true;

        protected ISerializer<T> serializer;
        /// <summary>
        /// Created on first listener, so it stays null when nothing listens.
        /// </summary>
        protected UnityEvent onValueChanged;

        public SettableNetworkProperty(ISerializer<T> serializer = null)
        {
            if (serializer == null)
            {
                serializer = Serializers.GetSerializer<T>();
            }
            this.serializer = serializer;
        }

        public abstract void SetValue(T v);
        public abstract bool IsDirty();

        public virtual string GetAsString() {
            return "<unimplemented GetAsString>";
        }

        public virtual void SetFromString(string s)
        {
            // NOP
        }

        public abstract void SendSetPropertyMessage(INetworkConnection connection, uint id, ushort index);

        public void AddValueChangedListener(UnityAction a)
        {
            if (onValueChanged == null)
            {
                onValueChanged = new UnityEvent();
            }
            onValueChanged.AddListener(a);
        }

        public void RemoveValueChangedListener(UnityAction a)
        {
            if (onValueChanged == null)
            {
                return;
            }
            onValueChanged.RemoveListener(a);
        }

        /// Should the property be stored/output alongside the object that holds it?
        public bool IsPersistent()
        {
            return isPersistent;
        }

        /// Is the property the same as when it initially started up?
        public virtual bool IsInitialValue()
        {
            return false;
        }

        /// Resets dirty state in change-detecting values; noop otherwise.
        public virtual void Reset()
        {
            // NOP
        }

        public virtual string GetTypeName()
        {
            return serializer.GetTypeName();
        }

        /// <summary>
        /// Different types of aggregation for this property on the server.
        /// </summary>
        /// <returns></returns>
        public virtual AggregateType GetAggregateType()
        {
            return AggregateType.NONE;
        }

        public virtual void WriteWithIndexIfChanged(ushort index, NetworkWriter writer)
        {
            Debug.LogWarning("WriteWithIndexIfChanged not implemented for " + this.GetType().Name);
            // Logged and thrown, so a subclass used in WriteProperties must override this.
            throw new NotImplementedException();
        }

        protected void WriteIndex(ushort index, NetworkWriter writer) {
            // Varint index matches Compression.DecompressVarUInt in PropertyObject.ReadProperties.
            Compression.CompressVarUInt(writer, index);
        }
        protected void WriteValue(T v, NetworkWriter writer) {
            serializer.write(writer, v);
        }

        /// <summary>
        /// Synchronous read; serializers that read only asynchronously must have Read overridden.
        /// </summary>
        public virtual void Read(NetworkReader reader)
        {
            T newValue = serializer.read(reader);
            SetValue(newValue);
        }
        public virtual JToken GetAsJson() {
            Debug.LogError("SetFromJson not implemented for " + this.GetType().Name);
            return null;
        }
        public virtual void PropagateFromJson(JToken json) {
            Debug.LogError("SetFromJson not implemented for " + this.GetType().Name);
        }
        // These two are used to bind [virtual] NetworkProperty to real [proxy-only] NetworkProperty (or vice-versa)
        // where the property value needs to be set on construction.
        public virtual void PropagateFromString(string s) {
        }
    }
}
