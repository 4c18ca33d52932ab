// Stand-in for TMPro.TMP_InputField (TextMeshPro package): keeps its text (shown on textComponent), focus and events as TMP does:
// setting text fires onValueChanged, SetTextWithoutNotify fires nothing, selecting focuses the field and fires onSelect,
// deselecting ends the focus, the host ends an edit with EndEdit; content type, font size and soft-keyboard flags are held.
// No caret, keyboard, validation, label layout or text selection handling.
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
        public readonly SelectionEvent onDeselect = new SelectionEvent();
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
            onDeselect.Invoke(current);
        }

        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public ContentType contentType = ContentType.Standard;

        [UnityEngine.SerializeField] float m_GlobalPointSize = 14f;

        public float pointSize { get => m_GlobalPointSize; set => m_GlobalPointSize = value; }

        public readonly SubmitEvent onEndEdit = new SubmitEvent();

        [System.Serializable] public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }

        public void ForceLabelUpdate() { }

        /// <summary>Host side: the user finished editing (fires onEndEdit with the current text).</summary>
        public void EndEdit() => onEndEdit.Invoke(text);

        public bool shouldHideSoftKeyboard;
        public bool shouldHideMobileInput;
    }
}
