/*
 * Shares the text of a TMP input field through the network property "text". Selecting the field or
 * its text takes ownership, and every edit is written to the property. ApplyValue writes incoming
 * values back into the field without firing its change event, plays an optional audio clip, and
 * raises onValueChanged only on the owning side. Lock changes turn the field's interactivity off
 * and on.
 */
using TelneMex;
using UnityEngine;
using UnityEngine.Events;
using TMPro;

namespace IxsaRa.UI
{
    public class UIInputField : NetworkHierarchyObject, UIInteractable
    {
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();

        protected TMP_InputField inputField;
        protected NetworkProperty<string> text;
        
        public UIAudioSourceManager uiAudioSourceManager;
        public AudioClip audioClip; 

        protected override void Awake()
        {
            this.inputField = gameObject.GetComponentInChildren<TMP_InputField>();
            // Without a TMP_InputField, no "text" property is registered and no field listeners
            // are added.
            if (inputField)
            {
                AddProperty("text", text = new NetworkProperty<string>(ApplyValue, inputField.text));

                inputField.onSelect.AddListener((a) => TakeOwnership());
                inputField.onTextSelection.AddListener((a, b, e) => TakeOwnership());
                // The listener reads inputField.text rather than its argument and passes it to
                // SetText, which skips unchanged values.
                inputField.onValueChanged.AddListener((a) => SetText(inputField.text));
            }

            base.Awake();

            // The lock listener is attached after base.Awake has run.
            lockChange.AddListener(AddLockRule);
        }

        private void AddLockRule()
        {
            // Input is disabled while another participant holds the lock and enabled again once it is released.
            if (IsLockedByOther())
            {
                inputField.interactable = false;
            }
            else
            {
                inputField.interactable = true;
            }
        }

        private void ApplyValue(string _value)
        {
            // Setting the text without notification keeps the field's onValueChanged listener from
            // writing the same value back to the property.
            inputField.SetTextWithoutNotify(_value);
            if (uiAudioSourceManager && audioClip)
            {
                uiAudioSourceManager.Play(audioClip);
            }
            // Only the owner raises onValueChanged, so an applied value fires the event on one
            // side.
            if (IsOwnedByMe())
                onValueChanged.Invoke(_value);
        }


        public void SetText(string newText)
        {
            // No ownership is taken here; selecting the field has already taken it.
            text.SetIfChanged(newText);
        }

        public string GetText()
        {
            return text.Get();
        }

        public void RegisterAudioSourceManager(UIAudioSourceManager uiAudioSourceManager)
        {
            this.uiAudioSourceManager = uiAudioSourceManager;
        }
    }
}
