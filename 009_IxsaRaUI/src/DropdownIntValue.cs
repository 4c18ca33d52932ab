/*
 * Exposes a TMP_Dropdown's selected option index as an int value and relays the dropdown's change
 * event as a local change.
 */
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    public class DropdownIntValue : TypedElementValue<int>
    {
        [SerializeField]
        protected TMP_Dropdown element;

        private void OnEnable()
        {
            element.onValueChanged.AddListener( EmitValueChangedLocally );
        }

        private void OnDisable()
        {
            element.onValueChanged.RemoveListener( EmitValueChangedLocally );
        }

        /// <summary>
        /// Assigning value fires the dropdown's onValueChanged, which is relayed as a local change;
        /// the WithoutNotify variant skips that event.
        /// </summary>
        public override void SetValueOnElement(int value)
        {
            element.value = value;
        }
        public override void SetValueOnElementWithoutNotify(int value)
        {
            element.SetValueWithoutNotify(value);
        }

        public override int GetValue()
        {
            return element.value;
        }

        private void Awake()
        {
            // Falls back to a child TMP_Dropdown before OnEnable subscribes to it.
            if( element == null ){
                element = GetComponentInChildren<TMP_Dropdown>();
            }
        }
    }
}
