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
            [SerializeField] string m_Text;
            public string text { get => m_Text; set => m_Text = value; }
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] int current;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        public TMP_Text captionText;
        public TMP_Text itemText;
        /// <summary>The list is replaced, not changed in place, when options are added or cleared (Instantiate copies share it).</summary>
        public List<OptionData> options { get => m_Options; set => m_Options = value; }
        public readonly DropdownEvent onValueChanged = new DropdownEvent();

        public int value { get => current; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool notify)
        {
            if (input == current || options.Count == 0) return;
            current = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(current);
        }

        void RefreshShownValue()
        {
            if (captionText != null) captionText.text = options.Count > 0 ? options[Mathf.Clamp(current, 0, options.Count - 1)].text : "";
        }

        public void AddOptions(List<OptionData> list) { m_Options = new List<OptionData>(m_Options); m_Options.AddRange(list); RefreshShownValue(); }

        public void ClearOptions()
        {
            m_Options = new List<OptionData>();
            current = 0;
            RefreshShownValue();
        }
    }
}
