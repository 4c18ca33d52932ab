/*
 * Ties a Slider to a text-valued target property through Bind_to_TargetProperty_Base. Slider moves
 * send the value on as text, and incoming text moves the slider without raising its change event.
 */
using UnityEngine;
using TelneMex;
using System.Globalization;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(Slider))]
    public class FloatEditor : Bind_to_TargetProperty_Base
    {
        protected Slider input;
        protected override void Awake()
        {
            this.input = this.GetComponent<Slider>();            
            base.Awake();

            this.input.onValueChanged.AddListener(this.UpdateValue);
        }
        private void UpdateValue(float s)
        {
            // Invariant culture keeps the period as the decimal mark, so 0.5 is written "0.5" on
            // every machine and parses back the same way below.
            this.SetValueFromString(s.ToString(CultureInfo.InvariantCulture));
        }

        protected override void OnDestroy()
        {
            this.input.onValueChanged.RemoveListener(this.UpdateValue);
            base.OnDestroy();
        }

        protected override void SetValueWithoutNotify(string value)
        {
            input.SetValueWithoutNotify(float.Parse(value, CultureInfo.InvariantCulture));
        }
    }
}
