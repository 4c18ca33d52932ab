/*
 * Ties a UIInputField's text to a target property through Bind_to_TargetProperty_Base. Each edit
 * is sent on as typed, and incoming values are written with the field's SetText. The field is
 * fetched before base.Awake, and its listener is removed before base.OnDestroy.
 */
using UnityEngine;
using TMPro;
using TelneMex;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(UIInputField))]
    public class StringEditor : Bind_to_TargetProperty_Base
    {
        protected UIInputField input;
        protected override void Awake()
        {
            this.input = this.GetComponent<UIInputField>();
            base.Awake();

            this.input.onValueChanged.AddListener(this.UpdateValue);
        }
        private void UpdateValue(string s)
        {
            this.SetValueFromString(s);
        }

        protected override void OnDestroy()
        {
            this.input.onValueChanged.RemoveListener(this.UpdateValue);
            base.OnDestroy();
        }
        protected override void SetValueWithoutNotify(string value)
        {
            input.SetText(value);
        }
    }
}
