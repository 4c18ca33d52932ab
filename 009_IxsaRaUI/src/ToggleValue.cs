/*
 * Exposes a Unity Toggle's isOn state as a bool value and relays the toggle's change event as a
 * local change.
 */
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class ToggleValue : TypedElementValue<bool>
    {
        [SerializeField]
        protected Toggle element;

        private void OnEnable()
        {
            element.onValueChanged.AddListener( EmitValueChangedLocally );
        }
        private void OnDisable()
        {
            element.onValueChanged.RemoveListener( EmitValueChangedLocally );
        }

        public override void SetValueOnElement(bool value)
        {
             // Assigning isOn fires onValueChanged when the state changes, so listeners see it as
             // a local change. SetIsOnWithoutNotify does not fire it.
             element.isOn = value;
        }

        public override void SetValueOnElementWithoutNotify(bool value)
        {
            element.SetIsOnWithoutNotify(value);
        }

        public override bool GetValue()
        {
            return element.isOn;
        }

        private void Awake() {
            if(element == null) {
                // Falls back to a child Toggle before OnEnable subscribes to it.
                element = GetComponentInChildren<Toggle>();
            }
        }
    }
}
