/*
 * Exposes a Unity Slider as a float value through the mapping base. Both mapping directions are
 * identities, so the slider value passes through unchanged.
 */
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class SliderValue : MappingElementValue<float,float>
    {
        [SerializeField]
        protected Slider element;

        public override float MapForward(float value)
        {
            return value;
        }

        public override float MapReverse(float value)
        {
            return value;
        }

        private void Awake()
        {
            if (element == null)
            {
                // Looked up in Awake because OnEnable, which runs after it, subscribes to this
                // slider.
                element = GetComponentInChildren<Slider>();
            }
        }
        private void OnEnable()
        {
            element.onValueChanged.AddListener(EmitOriginalValueChangedLocally);
        }
        private void OnDisable()
        {
            element.onValueChanged.RemoveListener(EmitOriginalValueChangedLocally);
        }

        /// <summary>
        /// Assigning value fires onValueChanged, which comes back through
        /// EmitOriginalValueChangedLocally as a local change. Slider clamps the value to its min
        /// and max.
        /// </summary>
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
    }
}
