/*
 * Exposes a Unity Slider as a string. The float is formatted with ToString on the way out and
 * parsed with float.Parse on the way in.
 */
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class TextSliderValue : MappingElementValue<string, float>
    {
        [SerializeField]
        protected Slider element;

        public override string MapForward(float value)
        {
            // Default formatting in the current culture; for example, a slider at 0.25 reports
            // "0.25" where the decimal separator is a dot.
            return value.ToString();
        }

        public override float MapReverse(string value)
        {
            // float.Parse throws on text that is not a number, so SetValue with such text fails
            // before the slider is touched.
            return float.Parse(value);
        }

        private void OnEnable()
        {
            element.onValueChanged.AddListener(EmitOriginalValueChangedLocally);
        }
        private void OnDisable()
        {
            element.onValueChanged.RemoveListener(EmitOriginalValueChangedLocally);
        }

        public override void SetOriginalValueOnElement(float value)
        {
            element.value = value;
        }

        public override void SetOriginalValueOnElementWithoutNotify(float value)
        {
            element.SetValueWithoutNotify(value);
        }

        public override float GetOriginalValue()
        {
            return element.value;
        }

        private void Awake()
        {
            if (element == null)
            {
                // Falls back to a child Slider before OnEnable subscribes to it.
                element = GetComponentInChildren<Slider>();
            }
        }
    }
}
