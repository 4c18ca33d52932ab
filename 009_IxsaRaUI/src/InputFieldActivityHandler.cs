using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    /// <summary>
    /// Announces, through two static events, which of the listed input fields got or lost the
    /// focus, so panels can make room for an on-screen keyboard.
    /// </summary>
    public class InputFieldActivityHandler : MonoBehaviour
    {
        public static UnityEvent<GameObject> inputFieldSelectedEvent = new UnityEvent<GameObject>();
        public static UnityEvent<GameObject> inputFieldDeselectedEvent = new UnityEvent<GameObject>();

        [SerializeField]
        private List<TMP_InputField> inputFields = new List<TMP_InputField>();

        private void Awake()
        {
            foreach (TMP_InputField inputField in inputFields)
            {
                inputField.onSelect.AddListener((string text) => inputFieldSelectedEvent.Invoke(inputField.gameObject));
                inputField.onDeselect.AddListener((string text) => inputFieldDeselectedEvent.Invoke(inputField.gameObject));
            }
        }
    }
}
