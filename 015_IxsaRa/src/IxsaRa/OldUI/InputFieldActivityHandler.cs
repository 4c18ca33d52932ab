/*
 * Reports selection and deselection of each listed TextMeshPro input field to the
 * ApplicationManager instance, passing the field's GameObject. Listeners are added once in Awake,
 * so fields added to the list later are not wired.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace IxsaRa.OldUI
{
    public class InputFieldActivityHandler : MonoBehaviour
    {
        [SerializeField]
        private List<TMP_InputField> inputFields = new List<TMP_InputField>();

        private void Awake()
        {
            foreach (TMP_InputField inputField in inputFields)
            {
                inputField.onSelect.AddListener((string dummy) => Core.ApplicationManager.instance.InputFieldSelected(inputField.gameObject));
                inputField.onDeselect.AddListener((string dummy) => Core.ApplicationManager.instance.InputFieldDeselected(inputField.gameObject));
            }
        }
    }
}
