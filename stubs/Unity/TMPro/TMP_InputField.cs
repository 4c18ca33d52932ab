// Stand-in for TMPro.TMP_InputField (TextMeshPro package): keeps its text (shown on textComponent), focus and events as TMP does:
// setting text fires onValueChanged, SetTextWithoutNotify fires nothing, selecting focuses the field and fires onSelect,
// deselecting ends the focus. No caret, keyboard or text selection handling.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace TMPro
{
    public partial class TMP_InputField : UnityEngine.UI.Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class TextSelectionEvent : UnityEvent<string, int, int> { }

        [SerializeField] string current = "";
        [SerializeField] Color m_SelectionColor = new Color(0.6588235f, 0.8078431f, 1f, 0.7529412f);
        public TMP_Text textComponent;
        public Color selectionColor { get => m_SelectionColor; set => m_SelectionColor = value; }
        public readonly OnChangeEvent onValueChanged = new OnChangeEvent();
        public readonly SelectionEvent onSelect = new SelectionEvent();
        public readonly TextSelectionEvent onTextSelection = new TextSelectionEvent();
        public bool isFocused { get; private set; }

        public string text { get => current; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool notify)
        {
            value ??= "";
            if (current == value) return;
            current = value;
            if (textComponent != null) textComponent.text = value;
            if (notify) onValueChanged.Invoke(value);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (!IsInteractable()) return;
            isFocused = true;
            onSelect.Invoke(current);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            isFocused = false;
            base.OnDeselect(eventData);
        }
    }
}
