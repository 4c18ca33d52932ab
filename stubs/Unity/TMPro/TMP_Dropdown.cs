// Stand-in for TMPro.TMP_Dropdown (TextMeshPro package): keeps its options and selected index as TMP does (the index is clamped to
// the options, the caption shows the selected option, setting value fires onValueChanged, SetValueWithoutNotify fires nothing).
// No drop-down list is built.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace TMPro
{
    public partial class TMP_Dropdown : UnityEngine.UI.Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text { get; set; }
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        int current;
        public TMP_Text captionText;
        public TMP_Text itemText;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value { get => current; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool notify)
        {
            if (input == current || options.Count == 0) return;
            current = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(current);
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = options.Count > 0 ? options[Mathf.Clamp(current, 0, options.Count - 1)].text : "";
        }

        public void AddOptions(List<OptionData> list) { options.AddRange(list); RefreshShownValue(); }

        public void ClearOptions()
        {
            options.Clear();
            current = 0;
            RefreshShownValue();
        }
    }
}
