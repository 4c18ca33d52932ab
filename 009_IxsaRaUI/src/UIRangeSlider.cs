using TelneMex;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    /// <summary>
    /// Slider with two handles selecting a range inside [minLimit, maxLimit]. The lower value never
    /// exceeds the upper one.
    /// </summary>
    public class UIRangeSlider : MonoBehaviour
    {
        public float minLimit = 0f;
        public float maxLimit = 1f;
        [SerializeField]
        private float minValue = 0f;
        [SerializeField]
        private float maxValue = 1f;

        public UnityEvent<Range<float>> onValuesChanged = new UnityEvent<Range<float>>();

        public float GetMinValue()
        {
            return minValue;
        }

        public float GetMaxValue()
        {
            return maxValue;
        }

        /// <summary>
        /// Values are clamped to the limits and ordered; with notify, onValuesChanged fires when
        /// either value changed.
        /// </summary>
        public void Set(float min, float max, bool notify)
        {
            min = Mathf.Clamp(min, minLimit, maxLimit);
            max = Mathf.Clamp(max, minLimit, maxLimit);
            if (min > max)
            {
                float t = min;
                min = max;
                max = t;
            }
            if (min == minValue && max == maxValue)
            {
                return;
            }
            minValue = min;
            maxValue = max;
            if (notify)
            {
                onValuesChanged.Invoke(new Range<float>(minValue, maxValue));
            }
        }

        public void SetValueWithoutNotify(float min, float max)
        {
            Set(min, max, false);
        }
    }
}
