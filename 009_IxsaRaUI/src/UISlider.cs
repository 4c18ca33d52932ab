/*
 * Shares a Slider's minimum, maximum and value through three network properties. Each property
 * callback writes the value into the Slider, and the bound callbacks also update the min and max
 * labels. User changes to the Slider go through SetValue, which takes ownership and writes only
 * changed values. The value callback sets the Slider without notification, plays an optional clip
 * and raises valueChanged. Lock changes turn the Slider's interactivity off and on.
 */
using TelneMex;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxsaRa.UI
{

    public class UISlider : UIText, UIInteractable
    {
        public UnityEvent<float> valueChanged = new UnityEvent<float>();

        NetworkProperty<float> minValue;
        NetworkProperty<float> maxValue;
        NetworkProperty<float> value;
        public TMPro.TMP_Text minimumValueText;
        public TMPro.TMP_Text maximumValueText;
        Slider slider;
        
        public UIAudioSourceManager uiAudioSourceManager;
        public AudioClip audioClip;

        protected override void Awake()
        {
            // A Slider must exist on this object or its children, and its inspector values seed
            // all three properties.
            slider = this.gameObject.GetComponentInChildren<Slider>();
            AddProperty("minValue", minValue =
                new NetworkProperty<float>((float _minValue) =>
                {
                    minimumValueText.text = _minValue.ToString();
                    slider.minValue = _minValue;
                }, slider.minValue)
            );
            AddProperty("maxValue", maxValue =
                new NetworkProperty<float>((float _maxValue) =>
                {
                    slider.maxValue = _maxValue;
                    maximumValueText.text = _maxValue.ToString();
                }, slider.maxValue)
            );
            AddProperty("value", value =
                new NetworkProperty<float>((float _value) =>
                {
                    // Setting without notification keeps the Slider's own listener from sending
                    // the value back into SetValue.
                    slider.SetValueWithoutNotify(_value);
                    if (uiAudioSourceManager && audioClip)
                    {
                        uiAudioSourceManager.Play(audioClip);
                    }
                    // valueChanged fires for every applied value, on owners and non-owners alike.
                    valueChanged.Invoke(_value);
                }, slider.value)
            );

            // The listener ignores its argument and reads slider.value.
            slider.onValueChanged.AddListener((float a) => SetValue(slider.value));
            // The labels are filled here from the Slider's own bounds, independent of the property
            // callbacks.
            maximumValueText.text = slider.maxValue.ToString();
            minimumValueText.text = slider.minValue.ToString();

            base.Awake();

            lockChange.AddListener(AddLockRule);
        }

        
        private void AddLockRule()
        {
            // The slider is disabled while another participant holds the lock and enabled again when it ends.
            if (IsLockedByOther())
            {
                slider.interactable = false;
            }
            else
            {
                slider.interactable = true;
            }
        }

        public void SetMinVAlue(float value)
        {
            // Ownership is taken even when the value is unchanged and SetIfChanged skips the
            // write.
            TakeOwnership();
            this.minValue.SetIfChanged(value);
        }

        /// <summary>
        /// This sets only the Slider, leaving the label and the shared property unchanged;
        /// ApplyMaxValue below works the same way.
        /// </summary>
        public void ApplyMinValue(float value)
        {
            slider.minValue = value;
        }

        public void SetMaxVAlue(float value)
        {
            TakeOwnership();
            this.maxValue.SetIfChanged(value);
        }

        public void ApplyMaxValue(float value)
        {
            slider.maxValue = value;
        }
       
        public void SetValue(float value)
        {
            TakeOwnership();
            this.value.SetIfChanged(value);
        }

        public float GetValue()
        {
            return this.value.Get();
        }

        /// <summary>
        /// Value changes made through the returned Slider reach SetValue through the onValueChanged
        /// listener, which takes ownership.
        /// </summary>
        public Slider GetSlider()
        {
            return slider;
        }

        
        public void RegisterAudioSourceManager(UIAudioSourceManager uiAudioSourceManager)
        {
            this.uiAudioSourceManager = uiAudioSourceManager;
        }
    }
}
