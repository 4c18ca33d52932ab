/*
 * Ties a Toggle to a text-valued target property through Bind_to_TargetProperty_Base. A click
 * sends "True" or "False" on, and incoming text sets the toggle without raising its change event.
 */
using UnityEngine;
using TelneMex;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(Toggle))]
    public class BoolEditor : Bind_to_TargetProperty_Base
    {
        protected Toggle input;
        protected override void Awake()
        {
            this.input = this.GetComponent<Toggle>();            
            base.Awake();

            this.input.onValueChanged.AddListener(this.UpdateValue);
        }
        private void UpdateValue(bool s)
        {
            this.SetValueFromString(s.ToString());
        }

        protected override void OnDestroy()
        {
            this.input.onValueChanged.RemoveListener(this.UpdateValue);
            base.OnDestroy();
        }

        protected override void SetValueWithoutNotify(string value)
        {
            // bool.Parse accepts only true or false in any letter case, ignoring surrounding
            // spaces; any other text throws.
            input.SetIsOnWithoutNotify(bool.Parse(value));
        }
    }
}
