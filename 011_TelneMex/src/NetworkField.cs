/*
 * Exposes a public instance field, found by reflection, as a change-detecting network property.
 * Reads and writes go straight to the field on the given object.
 */
using System.Reflection;
using UnityEngine;

namespace TelneMex
{
    public class NetworkField<T> : ChangeDetectingNetworkProperty<T>
    {
        private FieldInfo field;
        private object obj;

        public NetworkField(object o, string fieldName) : base(null)
        {
            obj = o;
            // GetField with default binding flags finds only public fields. A miss is logged and
            // field stays null.
            field = obj.GetType().GetField(fieldName);
            if (field == null)
            {
                Debug.LogError("Field not found: " + fieldName);
            }
        }

        public override void SetValue(T t)
        {
            field.SetValue(obj, t);
        }

        public override T GetValue()
        {
            return (T)field.GetValue(obj);
        }

        public override string GetAsString() {
            return serializer.ToString(GetValue());
        }

        public override void SetFromString(string s) {
            SetValue(serializer.FromString(s));
        }
    }
}
