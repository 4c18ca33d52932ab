/*
 * Lets an HMD controller open a tool-selection context menu with the Y button, aim at it while Y
 * is held, and close it on release. Pressing the trigger past 0.2 closes an open menu, and while
 * the trigger stays at 0.2 or more the Y button is ignored.
 */
using UnityEngine;
using IxsaRa.InputSystem;
using IxsaRa.UI;

namespace IxsaRa.Core
{
    public class ToolSelectionInputBindingsHMD : MonoBehaviour
    {
        [HideInInspector]
        public ToolSelectionContextMenu contextMenu = null;

        [HideInInspector]
        public InputAdapterBaseClass inputAdapter = null;

        private void Update()
        {
            if (inputAdapter == null)
                return;

            if (!contextMenu.enabled)
            {
                return;
            }

            // An open menu closes on the frame the trigger crosses 0.2 upward.
            if (contextMenu.enabledFlag)
            {
                if(inputAdapter.GetValue(0) >= 0.2f && inputAdapter.GetValueLF(0) < 0.2f)
                {
                    contextMenu.CloseContextMenu();
                }
            }

            // With the trigger held, Y input is skipped, so the menu cannot open during a trigger
            // press.
            if (inputAdapter.GetValue(0) >= 0.2f)
                return;

            if (inputAdapter.GetButtonStateDown((int)HMDControllerButton.RAW_BUTTON_Y))
            {
                // Opens 0.25 units ahead of the controller, scaled by lossyScale.x; at scale 2,
                // for example, that is 0.5 units.
                contextMenu.OpenContextMenu(transform.position + transform.forward*0.25f*transform.lossyScale.x, transform.rotation, transform.lossyScale);
            }

            if (inputAdapter.GetButtonStateUp((int)HMDControllerButton.RAW_BUTTON_Y))
            {
                contextMenu.CloseContextMenu();
            }

            if (inputAdapter.GetButtonState((int)HMDControllerButton.RAW_BUTTON_Y))
            {
                // While Y is held, the controller's forward ray drives selection in the menu.
                contextMenu.RayUpdate(new Ray(transform.position, transform.forward));
            }
        }
    }
}
