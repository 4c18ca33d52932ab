/*
 * Edits a Vector3 through three TMP_InputFields, one per axis. Each component is formatted with
 * four decimals, and the texts are parsed back when the value is read. A coroutine merges text
 * changes from any field into one local change event on the next frame. The no-notify setter skips
 * any field that has focus, so values pushed from code do not overwrite text being typed.
 */
using System.Collections;
using IxsaRa.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    public class Vector3Value : TypedElementValue<Vector3>
    {
        [SerializeField]
        protected TMP_InputField elementX;
        [SerializeField]
        protected TMP_InputField elementY;
        [SerializeField]
        protected TMP_InputField elementZ;
        /// <summary>
        /// True while an emit is pending. Further field changes in the same frame are dropped,
        /// because the pending emit reads all three fields.
        /// </summary>
        bool valueChangedScheduled = false;

        void OnSomeValueChanged(string v) {
            if( valueChangedScheduled ) { return; }
            valueChangedScheduled = true;
            StartCoroutine( EmitValueChangedNextFrame());
        }

        IEnumerator EmitValueChangedNextFrame(){
            // Waiting one frame means SetValueOnElement, which fires three field events, ends in a
            // single event carrying the final vector.
            yield return null;
            valueChangedScheduled = false;
            EmitValueChangedLocally(GetValue());
        }

        private string SingleValueToString(float value) {
            // F4 gives four decimals in the current culture; for example, 1.5 is shown as 1.5000.
            return value.ToString("F4");
        }

        private float StringToSingleValue(string str) {
            // Throws when a field is empty or not a number, and GetValue then throws too.
            return float.Parse(str);
        }

        private void OnEnable()
        {
            elementX.onValueChanged.AddListener(OnSomeValueChanged);
            elementY.onValueChanged.AddListener(OnSomeValueChanged);
            elementZ.onValueChanged.AddListener(OnSomeValueChanged);
        }
        private void OnDisable()
        {
            elementX.onValueChanged.RemoveListener(OnSomeValueChanged);
            elementY.onValueChanged.RemoveListener(OnSomeValueChanged);
            elementZ.onValueChanged.RemoveListener(OnSomeValueChanged);
        }

        public override void SetValueOnElement(Vector3 value)
        {
            elementX.text = SingleValueToString(value.x);
            elementY.text = SingleValueToString(value.y);
            elementZ.text = SingleValueToString(value.z);
        }

        public override void SetValueOnElementWithoutNotify(Vector3 value)
        {
            // A focused field is left untouched, so per-frame updates from
            // Bind_Vector3Value_to_Transform_Base cannot overwrite text while it is being edited.
            if( !elementX.isFocused )
            {
                elementX.SetTextWithoutNotify(SingleValueToString(value.x));
            }
            if( !elementY.isFocused )
            {
                elementY.SetTextWithoutNotify(SingleValueToString(value.y));
            }
            if( !elementZ.isFocused )
            {
                elementZ.SetTextWithoutNotify(SingleValueToString(value.z));
            }
        }

        public override Vector3 GetValue()
        {
            return new Vector3(
                StringToSingleValue(elementX.text),
                StringToSingleValue(elementY.text),
                StringToSingleValue(elementZ.text)
            );
        }

        private void Awake()
        {
            if( elementX == null || elementY == null || elementZ == null )
            {
                // Fills only the unassigned slots, taking child input fields in hierarchy order:
                // the first goes to X, the second to Y and the third to Z. With fewer than three
                // fields, nothing is filled.
                var fields = GetComponentsInChildren<TMP_InputField>();
                if (fields.Length >= 3)
                {
                    if (elementX == null)
                    {
                        elementX = fields[0];
                    }
                    if (elementY == null)
                    {
                        elementY = fields[1];
                    }
                    if (elementZ == null)
                    {
                        elementZ = fields[2];
                    }
                }
            }
        }
    }
}
