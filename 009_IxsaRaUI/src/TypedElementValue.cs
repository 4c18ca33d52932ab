/*
 * Typed layer over ElementValue. String operations go through an ISerializer<T> chosen for T, and
 * each value has a typed event and a string event. A value set from code is written to the element
 * and raises onValueChanged and onStringValueChanged, even when the element's own notification is
 * suppressed. Changes that come from the element raise the Locally pair instead.
 */
using UnityEngine;
using UnityEngine.Events;
using TelneMex;

namespace IxsaRa.UI
{
    public abstract class TypedElementValue<T> : ElementValue
    {
        protected ISerializer<T> serializer;
        public UnityEvent<T> onValueChangedLocally = new UnityEvent<T>();
        public UnityEvent<T> onValueChanged = new UnityEvent<T>();

        public TypedElementValue()
        {
            // Resolved once per instance, when the component is constructed.
            serializer = Serializers.GetSerializer<T>();
        }

        public override void SetValueFromString(string stringValue) {
            SetValue(stringToValue(stringValue));
        }

        public void SetValue(T value) {
            SetValueOnElement(value);
            EmitValueChanged(value);
        }

        public override void SetValueFromStringWithoutNotify(string stringValue) {
            SetValueWithoutNotify(stringToValue(stringValue));
        }

        public void SetValueWithoutNotify(T value) {
            SetValueOnElementWithoutNotify(value);
            // Only the element's own event is suppressed; onValueChanged still fires, so code
            // listening for set values sees this update too.
            EmitValueChanged(value);
        }
        protected void EmitValueChangedLocally(T value)
        {
            onValueChangedLocally.Invoke(value);
            // The string is read back from the element, not serialized from value, so it shows
            // what the element actually holds after any clamping or mapping.
            string asString = GetValueAsString();
            onStringValueChangedLocally.Invoke(asString);
        }

        protected void EmitValueChanged(T value)
        {
            onValueChanged.Invoke(value);
            string asString = GetValueAsString();
            onStringValueChanged.Invoke(asString);
        }
        
        public abstract void SetValueOnElement(T value);
        public abstract void SetValueOnElementWithoutNotify(T value);

        public abstract T GetValue();
        public override string GetValueAsString()
        {
            return valueToString(GetValue());
        }
        public virtual string valueToString(T value)
        {
            return serializer.ToString(value);
        }
        public virtual T stringToValue(string stringValue)
        {
            return serializer.FromString(stringValue);
        }
    }
}
