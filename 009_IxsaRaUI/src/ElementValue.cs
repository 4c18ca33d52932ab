/*
 * Type-free contract for a UI element whose value is read and written as a string. It has separate
 * events for changes made in the element itself and for values set from code.
 */
using UnityEngine;
using UnityEngine.Events;
using TelneMex;

namespace IxsaRa.UI
{
    public abstract class ElementValue : MonoBehaviour
    {
        public UnityEvent<string> onStringValueChangedLocally = new UnityEvent<string>();
        public UnityEvent<string> onStringValueChanged = new UnityEvent<string>();
        public abstract void SetValueFromString(string stringValue);
        public abstract void SetValueFromStringWithoutNotify(string stringValue);
        public abstract string GetValueAsString();
    }
}
