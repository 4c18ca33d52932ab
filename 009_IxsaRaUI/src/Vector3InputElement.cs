/*
 * Edits a Vector3 through three UIInputFields. A change in any field re-reads all three and raises
 * onValueChanged with the combined vector, and SetValue writes a vector back as text with two
 * decimals.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using TelneMex;

namespace IxsaRa.UI
{
    public class Vector3InputElement : MonoBehaviour
    {
        public UIInputField ValueX;
        public UIInputField ValueY;
        public UIInputField ValueZ;

        public UnityEvent<Vector3> onValueChanged = new UnityEvent<Vector3>();

        public void Awake()
        {
            ValueX.onValueChanged.AddListener(FieldValueChanged);
            ValueY.onValueChanged.AddListener(FieldValueChanged);
            ValueZ.onValueChanged.AddListener(FieldValueChanged);            
        }

        /// <summary>
        /// The changed text itself is ignored and all three fields are re-read; text float.Parse
        /// rejects, an empty field included, counts as 0, so "2", "" and "x" give (2, 0, 0).
        /// </summary>
        private void FieldValueChanged(string _v)
        {
            float x = 0, y = 0, z = 0;
            try { x = float.Parse(ValueX.GetText()); } catch (System.Exception) { }
            try { y = float.Parse(ValueY.GetText()); } catch (System.Exception) { }
            try { z = float.Parse(ValueZ.GetText()); } catch (System.Exception) { }
            Vector3 result = new Vector3(x, y, z);
            this.onValueChanged.Invoke(result);
        }

        private string round(float v)
        {
            // F2 rounds to two decimals in the current culture, so 1.236 is written as 1.24 where
            // the period is the decimal mark.
            return v.ToString("F2");
        }

        public void SetValue(Vector3 value)
        {
            try
            {
                ValueX.SetText(round(value.x));
                ValueY.SetText(round(value.y));
                ValueZ.SetText(round(value.z));
            }
            catch(System.Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

}
