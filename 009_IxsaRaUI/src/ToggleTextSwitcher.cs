using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    /// <summary>
    /// Placed on a UnityEngine.UI.Toggle, this script sets the text of a TMP_Text component
    /// to the on or off value depending on the Toggle's state.
    /// </summary>
    [RequireComponent(typeof(Toggle))]
    public class ToggleTextSwitcher : MonoBehaviour
    {
        [Header("Text Values")]
        [SerializeField] public string onText = "On";
        [SerializeField] public string offText = "Off";

        [Header("References")]
        [SerializeField] private TMP_Text targetText;
        private Toggle toggle;

        private void Awake()
        {
            toggle = GetComponent<Toggle>();
        }

        /// <summary>
        /// Text is refreshed on every enable, so changes made to isOn while disabled still show.
        /// The listener added here is removed in OnDisable, so it is registered once.
        /// </summary>
        private void OnEnable()
        {
            if (toggle != null)
            {
                toggle.onValueChanged.AddListener(OnToggleChanged);
                UpdateText(toggle.isOn);
            }
        }

        private void OnDisable()
        {
            if (toggle != null)
            {
                toggle.onValueChanged.RemoveListener(OnToggleChanged);
            }
        }

        private void OnToggleChanged(bool isOn)
        {
            UpdateText(isOn);
        }

        private void UpdateText(bool isOn)
        {
            // Without a target text, state changes are ignored.
            if (targetText != null)
            {
                targetText.text = isOn ? onText : offText;
            }
        }
    }
}
