/*
 * Two-way binding between an ElementValue on this object and one named property of the target
 * given by a parent IDataTarget. Local edits go to the target as strings, and target changes are
 * shown in the element without raising its local event.
 */
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(ElementValue))]
    public class Bind_ElementValue_to_DataTarget : Bind_to_TargetProperty_Base
    {
        protected ElementValue input;

        protected override void Awake()
        {
            // Assigned before base.Awake because base.Awake registers UpdateTarget, which can call
            // SetValueWithoutNotify on this input right away.
            input = GetComponent<ElementValue>();
            base.Awake();

            input.onStringValueChangedLocally.AddListener(UpdateValue);
        }

        void UpdateValue(string s)
        {
            SetValueFromString(s);
        }

        protected override void OnDestroy()
        {
            input.onStringValueChangedLocally.RemoveListener(UpdateValue);
            base.OnDestroy();
        }

        protected override void SetValueWithoutNotify(string value) {
            input.SetValueFromStringWithoutNotify(value);
        }
    }
}
