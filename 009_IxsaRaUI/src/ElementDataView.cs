/*
 * Shows the parent target's named property by handing its string value to the ElementValue on the
 * same object, which is fetched before PropertyDataView's Awake runs.
 */
using UnityEngine;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(ElementValue))]
    public class ElementDataView : PropertyDataView
    {
        protected ElementValue element;

        protected override void Awake()
        {
            this.element = this.GetComponent<ElementValue>();
            base.Awake();
        }

        protected override void SetInitialValue(string value)
        {
            this.element.SetValueFromString(value);
        }
    }

}
