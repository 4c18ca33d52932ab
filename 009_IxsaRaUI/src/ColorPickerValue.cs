/*
 * Adapts a ColorPicker to TypedElementValue<Color>. Get and set calls are forwarded to the picker,
 * and its onValueChanged is relayed as a local change.
 */
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class ColorPickerValue : TypedElementValue<Color>
    {
        [SerializeField]
        protected ColorPicker element;

        private void OnEnable()
        {
            element.onValueChanged.AddListener(EmitValueChangedLocally);
        }
        private void OnDisable()
        {
            element.onValueChanged.RemoveListener(EmitValueChangedLocally);
        }

        public override Color GetValue()
        {
            return element.GetValue();
        }

        public override void SetValueOnElement(Color value)
        {
            element.SetValue(value);
        }

        public override void SetValueOnElementWithoutNotify(Color value)
        {
            element.SetValueWithoutNotify(value);
        }

        /// <summary>
        /// Falls back to a ColorPicker found among the children. Unity runs Awake before OnEnable,
        /// so the listener is attached to the element found here.
        /// </summary>
        private void Awake()
        {
            if (element == null)
            {
                element = GetComponentInChildren<ColorPicker>();
            }
        }
    }
}
