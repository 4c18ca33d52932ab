/*
 * Sends the parent target's named property to the UIText on the same object, whose SetText then
 * shares it as networked text.
 */
using UnityEngine;
using TMPro;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(UIText))]
    public class UITextDataView : PropertyDataView
    {
        protected UIText widget;

        protected override void Awake()
        {
            widget = this.GetComponent<UIText>();
            base.Awake();
        }

        protected override void SetInitialValue(string value)
        {
            this.widget.SetText(value);
        }
    }

}
