/*
 * Initializes the UISlots singleton in Start, using the canvas mode picked in the inspector.
 */
using UnityEngine;
using IxsaRa.UI;

namespace IxsaRa.UISlots
{
    public class InstantiateOnStart : MonoBehaviour
    {
        public UICanvasMode mode = UICanvasMode.Desktop;

        void Start()
        {
            UISlots.Instance.Initialize(mode);
        }
    }
}
