// Stand-in for TMPro.TMP_InputField (TextMesh Pro): font size and the end-of-edit event held (the host fires it, as Unity does on submit).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace TMPro
{
    public partial class TMP_InputField
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        [UnityEngine.SerializeField] float m_GlobalPointSize = 14f;
        public readonly SubmitEvent onEndEdit = new SubmitEvent();

        public float pointSize { get => m_GlobalPointSize; set => m_GlobalPointSize = value; }
    }
}
