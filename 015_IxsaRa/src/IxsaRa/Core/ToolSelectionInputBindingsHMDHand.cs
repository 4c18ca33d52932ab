/*
 * Holds a context menu and a hand input adapter; its Update only returns early when the adapter is
 * missing or the menu component is disabled, and reacts to no input.
 */
using UnityEngine;
using IxsaRa.InputSystem;
using IxsaRa.UI;

namespace IxsaRa.Core
{
    public class ToolSelectionInputBindingsHMDHand : MonoBehaviour
    {
        [HideInInspector]
        public ToolSelectionContextMenu contextMenu = null;

        [HideInInspector]
        public InputAdapterHMDHand inputAdapter = null;

        private void Update()
        {
            if (inputAdapter == null)
                return;

            if (!contextMenu.enabled)
            {
                return;
            }
        }
    }
}
