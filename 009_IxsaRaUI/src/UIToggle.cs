/*
 * A networked toggle that also inherits UIText's networked text. Its on/off value lives in a
 * "state" property: a local click takes ownership and sets it, and ApplyValue, the property's
 * callback, updates the Toggle without firing it again, plays an optional sound and raises
 * onValueChanged on the owner only. While another party holds the lock the Toggle cannot be used.
 */
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class UIToggle : UIText, UIInteractable
    {
        private NetworkProperty<bool> state;
        Toggle toggle;
        public UIAudioSourceManager uiAudioSourceManager;
        public AudioClip audioClip;

        public UnityEvent<bool>onValueChanged =new UnityEvent<bool>();

        protected override void Awake()
        {
            toggle = GetComponent<Toggle>();
            // A Toggle must be on the same object; its isOn at Awake becomes the initial state.
            AddProperty("state", state=new NetworkProperty<bool>(ApplyValue, toggle.isOn));

            toggle.onValueChanged.AddListener(LocalValueChanged);
            base.Awake();
            // AddLockRule runs again on every lock change from the base.
            lockChange.AddListener(AddLockRule);            
        }

        private void AddLockRule()
        {
            toggle.interactable = !IsLockedByOther();
        }
        private void LocalValueChanged(bool newState)
        {
            SetToggleState(newState);            

        }
        private void ApplyValue(bool _state)
        {            
            // Setting without notify keeps LocalValueChanged from firing again for a value that
            // came from the property.
            toggle.SetIsOnWithoutNotify(_state);
            if(uiAudioSourceManager && audioClip)
            {
                uiAudioSourceManager.Play(audioClip);
            }
            if(IsOwnedByMe())
            {                
                onValueChanged.Invoke(_state);
            }
        }

        public void SetToggleState(bool newState)
        {
            TakeOwnership();
            state.SetIfChanged(newState);            
        }

        public bool GetToggleState()
        {
            return state.Get();
        }

        public void RegisterAudioSourceManager(UIAudioSourceManager uiAudioSourceManager)
        {
            this.uiAudioSourceManager=uiAudioSourceManager;
        }

        public void ToggleState()
        {
            // Goes through the Toggle's normal event, so the flip reaches SetToggleState and the
            // network just as a click would.
            toggle.isOn=!toggle.isOn;            
        }
    }
}
