/*
 * Drives a ToolSelectionContextMenu as a hold-to-open menu from a desktop key or a Flystick
 * button. Pressing opens the menu in front of the camera or stick, holding feeds a ray to
 * RayUpdate every frame, and releasing closes the menu. Desktop reads its actions in Awake and
 * ignores the press while an input field is selected.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using IxsaRa.InputSystem;

namespace IxsaRa.Core
{
    public class ToolSelectionInputBindingsDesktop : MonoBehaviour
    {
        [HideInInspector]
        public ToolSelectionContextMenu contextMenu;
        [HideInInspector]
        public Camera mainCamera;

        InputAction enableAction;
        InputAction mouseScreenSpacePosAction;

        void Awake()
        {
            enableAction = ApplicationManager.instance.ixsaraIA.FindAction("ContextMenuKey");
            mouseScreenSpacePosAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");
        }

        void Update()
        {
            if (contextMenu == null)
            {
                return;
            }

            // Nothing happens while the menu component itself is disabled.
            if (contextMenu.enabled == false)
            {
                return;
            }

            // The menu opens 0.5 × lossyScale.x ahead of the camera, for example 1.0 units ahead
            // at scale 2. Release still closes the menu even if the open was skipped because an
            // input field was selected.
            if (enableAction.WasPressedThisFrame() == true && ApplicationManager.instance.GetSelectedInputField() == null)
            {
                contextMenu.OpenContextMenu(mainCamera.transform.position + mainCamera.transform.forward * 0.5f * mainCamera.transform.lossyScale.x, mainCamera.transform.rotation, mainCamera.transform.lossyScale);
            }

            if (enableAction.WasReleasedThisFrame() == true)
            {
                contextMenu.CloseContextMenu();
            }

            if (enableAction.IsPressed() == true)
            {
                // Casts from the camera through the current mouse position in screen pixels.
                Ray ray = mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>());

                contextMenu.RayUpdate(ray);
            }
        }
    }

    public class ToolSelectionInputBindingsFlystick : MonoBehaviour
    {
        [HideInInspector]
        public ToolSelectionContextMenu contextMenu;
        [HideInInspector]
        public InputAdapterBaseClass inputAdapter;

        void Update()
        {
            if (inputAdapter == null)
            {
                return;
            }

            if (contextMenu.enabled == false)
            {
                return;
            }

            // Button 4 works like the desktop key. The menu is placed 0.25 × lossyScale.x ahead of
            // the stick, for example 0.25 units at scale 1.
            if (inputAdapter.GetButtonStateDown(4) == true)
            {
                contextMenu.OpenContextMenu(transform.position + transform.forward * 0.25f * transform.lossyScale.x, transform.rotation, transform.lossyScale);
            }

            if (inputAdapter.GetButtonStateUp(4) == true)
            {
                contextMenu.CloseContextMenu();
            }

            if (inputAdapter.GetButtonState(4) == true)
            {
                // Aims with a ray from the stick's position along its forward axis.
                contextMenu.RayUpdate(new Ray(transform.position, transform.forward));
            }
        }
    }
}
