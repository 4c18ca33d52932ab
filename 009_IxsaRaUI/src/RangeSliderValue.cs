/*
 * Exposes a UIRangeSlider as a Range<float> built from its min and max values. The mapping layer
 * is an identity, so forward and reverse both return the range unchanged.
 */
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TelneMex;

namespace IxsaRa.UI
{
    public class RangeSliderValue : MappingElementValue<Range<float>, Range<float>>
    {
        [SerializeField]
        protected UIRangeSlider uiRangeSlider;

        public override Range<float> MapForward(Range<float> value)
        {
            return value;
        }

        public override Range<float> MapReverse(Range<float> value)
        {
            return value;
        }

        private void OnEnable()
        {
            // Because the mapped and original types match, the slider event feeds
            // EmitValueChangedLocally directly without going through MapForward.
            uiRangeSlider.onValuesChanged.AddListener(EmitValueChangedLocally);
        }
        private void OnDisable()
        {
            uiRangeSlider.onValuesChanged.RemoveListener(EmitValueChangedLocally);
        }

        public override Range<float> GetOriginalValue()
        {
            // A new Range is built from the slider on every read, so it always reflects the
            // handles' current values.
            return new Range<float>(uiRangeSlider.GetMinValue(), uiRangeSlider.GetMaxValue());
        }

        public override void SetOriginalValueOnElement(Range<float> value)
        {
            uiRangeSlider.Set(value.min, value.max, true);
        }

        public override void SetOriginalValueOnElementWithoutNotify(Range<float> value)
        {
            uiRangeSlider.SetValueWithoutNotify(value.min, value.max);
        }

        private void Awake()
        {
            if (uiRangeSlider == null)
            {
                // Falls back to a child UIRangeSlider before OnEnable subscribes to it.
                uiRangeSlider = GetComponentInChildren<UIRangeSlider>();
            }
        }
    }
}
