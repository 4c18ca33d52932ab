// Stand-in for TMPro.TMP_InputField.onEndEdit/ForceLabelUpdate (TextMeshPro): the host ends an edit with EndEdit; no label layout.
namespace TMPro
{
    public partial class TMP_InputField
    {
        public readonly SubmitEvent onEndEdit = new SubmitEvent();

        [System.Serializable] public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }

        public void ForceLabelUpdate() { }

        /// <summary>Host side: the user finished editing (fires onEndEdit with the current text).</summary>
        public void EndEdit() => onEndEdit.Invoke(text);
    }
}
