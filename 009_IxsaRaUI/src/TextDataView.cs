/*
 * Shows the parent target's named property as text in the TMP_Text on the same object, using
 * PropertyDataView's target lookup.
 */
using UnityEngine;
using TMPro;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(TMP_Text))]
    public class TextDataView : PropertyDataView
    {
        protected TMP_Text widget;

        protected override void Awake()
        {
            widget = this.GetComponent<TMP_Text>();
            base.Awake();
        }

        protected override void SetInitialValue(string value)
        {
            this.widget.SetText(value);
        }
    }

}
