// Stand-in for TMPro.TMP_InputField (TextMesh Pro): font size held.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace TMPro
{
    public partial class TMP_InputField
    {
        [UnityEngine.SerializeField] float m_GlobalPointSize = 14f;

        public float pointSize { get => m_GlobalPointSize; set => m_GlobalPointSize = value; }
    }
}
