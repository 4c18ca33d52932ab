/*
 * Passes the parent target's named property string to SetImage on the UIImage of the same object,
 * using PropertyDataView's target lookup.
 */
using UnityEngine;
using TMPro;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(UIImage))]
    public class UIImageDataView : PropertyDataView
    {
        protected UIImage widget;

        protected override void Awake()
        {
            widget = this.GetComponent<UIImage>();
            base.Awake();
        }

        protected override void SetInitialValue(string value)
        {
            this.widget.SetImage(value);
        }
    }

}
