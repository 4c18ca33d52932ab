/*
 * Ties a TMP_InputField's text to a target property through Bind_to_TargetProperty_Base. Each edit
 * is sent on unchanged, and incoming values replace the field's text.
 */
using UnityEngine;
using TMPro;
using TelneMex;

namespace IxsaRa.UI
{    
    [RequireComponent(typeof(TMP_InputField))]
    public class TextEditor : Bind_to_TargetProperty_Base
    {
        protected TMP_InputField input;
        protected override void Awake()
        {
            this.input = this.GetComponent<TMP_InputField>();            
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
            // SetTextWithoutNotify leaves onValueChanged silent, so an incoming value is not sent
            // straight back to the target.
            input.SetTextWithoutNotify(value);
        }
    }

}
