/*
 * Wraps a TMP_InputField as a string value and relays every text change from the field as a local
 * change.
 */
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    public class InputFieldValue : TypedElementValue<string>
    {
        [SerializeField]
        protected TMP_InputField element;

        private void OnEnable()
        {
            element.onValueChanged.AddListener(EmitValueChangedLocally);
        }
        private void OnDisable()
        {
            element.onValueChanged.RemoveListener(EmitValueChangedLocally);
        }

        /// <summary>
        /// Assigning text fires the field's onValueChanged and so raises a local change event. Both
        /// setters log which path was taken.
        /// </summary>
        public override void SetValueOnElement(string value) {
            Debug.Log("text is set with notify");
            element.text = value;
        }

        public override void SetValueOnElementWithoutNotify(string value) {
            Debug.Log("text is set without notify");
            element.SetTextWithoutNotify(value);
        }
        
        public override string GetValue() {
            return element.text;
        }

        private void Awake() {
            if(element == null) {
                element = GetComponentInChildren<TMP_InputField>();
            }
        }
    }
}
