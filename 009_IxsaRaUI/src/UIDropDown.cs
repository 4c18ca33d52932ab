/*
 * Wraps a TMP_Dropdown in two shared properties, "options" and "value". A local pick goes through
 * LocalValueChanged, which takes ownership and sets value. ApplyValue then updates the widget,
 * plays the clip, and on the owner raises onValueChanged with the chosen text. SetValue and
 * SetOptions let code pick an entry by text or replace the list, and a lock held by another
 * disables the dropdown.
 */
using TelneMex;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace IxsaRa.UI
{
    public class UIDropDown : NetworkHierarchyObject, UIInteractable
    {
        private TMP_Dropdown dropdown;
        public NetworkProperty<List<string>> options;
        public NetworkProperty<int> value;
        public UIAudioSourceManager uiAudioSourceManager;
        public AudioClip audioClip;


        public UnityEvent<string> onValueChanged = new UnityEvent<string>();

        protected override void Awake()
        {
            dropdown = GetComponent<TMP_Dropdown>();
            if (dropdown)
            {
                dropdown.onValueChanged.AddListener(LocalValueChanged);
            }
            options = new NetworkProperty<List<string>>(ApplyOptions, GetCurrentOptions());
            value = new NetworkProperty<int>(ApplyValue, dropdown.value);

            AddProperty("options", options);
            AddProperty("value", value);

            base.Awake();
            lockChange.AddListener(AddLockRule);
        }
        private void AddLockRule()
        {
            if (IsLockedByOther())
            {
                dropdown.interactable = false;
            }
            else
            {
                dropdown.interactable = true;
            }
        }

        /// <summary>
        /// Only local interaction reaches here, since applied values use SetValueWithoutNotify,
        /// which does not raise onValueChanged.
        /// </summary>
        private void LocalValueChanged(int val)
        {
            TakeOwnership();
            value.SetIfChanged(val);
        }


        /// <summary>
        /// Rebuilds the widget list from the strings, then restores the stored index without
        /// notifying.
        /// </summary>
        private void ApplyOptions(List<string> opt)
        {
            dropdown.ClearOptions();
            var newList = new List<TMP_Dropdown.OptionData>();

            foreach (var entry in opt)
            {
                var newData = new TMP_Dropdown.OptionData(entry);
                newList.Add(newData);
            }
            dropdown.AddOptions(newList);
            dropdown.SetValueWithoutNotify(value.Get());
        }

        private List<string> GetCurrentOptions()
        {
            var list = new List<string>();

            foreach (var entry in dropdown.options)
            {
                list.Add(entry.text);
            }
            return list;
        }

        private void ApplyValue(int val)
        {
            dropdown.SetValueWithoutNotify(val);
            // The clip plays wherever the value is applied, but only the owner raises
            // onValueChanged.
            if(uiAudioSourceManager && audioClip)
            {
                uiAudioSourceManager.Play(audioClip);
            }
            if (IsOwnedByMe())
            {
                onValueChanged.Invoke(options.Get()[val]);
            }
        }

        /// <summary>
        /// Compares against every option and takes ownership only on a match. With duplicate texts
        /// each match is set in turn, so the last index wins; an unknown text changes nothing.
        /// </summary>
        public void SetValue(string v)
        {
            var opts = options.Get();
            for (int i = 0; i < opts.Count; i++)
            {
                if (opts[i] == v)
                {
                    TakeOwnership();
                    value.SetIfChanged(i);
                }
            }
        }

        public void SetOptions(List<string> optionsList)
        {
            TakeOwnership();
            options.SetIfChanged(optionsList);
        }

        /// <summary>
        /// Returns the text at the stored index, e.g. options ["A","B"] with value 1 gives "B".
        /// </summary>
        public string GetValue()
        {
            return options.Get()[value.Get()];
        }

        public void RegisterAudioSourceManager(UIAudioSourceManager uiAudioSourceManager)
        {
            this.uiAudioSourceManager = uiAudioSourceManager;
        }
    }
}
