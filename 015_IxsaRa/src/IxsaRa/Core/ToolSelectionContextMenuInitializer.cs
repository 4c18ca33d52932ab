/*
 * Adds a ToolSelectionContextMenu to a controller for standalone, HMD and Flystick device types,
 * along with the device's input-bindings component that opens, closes and aims the menu.
 * Standalone gets a screen-space menu, and its desktop bindings use the viewing setup's camera.
 * HMD controllers and Flysticks get world-space menus driven by their input adapter. Tracked
 * hands, recognised by an InputAdapterHMDHand, get world-space menus with hand bindings. Mobile
 * handheld is not handled here, so those controllers get no tool selection menu.
 */
using UnityEngine;
using IxsaRa.InputSystem;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    public class ToolSelectionContextMenuInitializer : ToolInitializerBaseClass
    {
        public override void InitTool(GameObject controller, ViewingSetup viewingSetup)
        {
            if (viewingSetup.deviceType == ViewingSetup.DeviceType.STANDALONE)
            {
                ToolSelectionContextMenu contextMenu = controller.AddComponent<ToolSelectionContextMenu>();
                contextMenu.rayPointer = controller.GetComponent<RayPointer.RayPointer>();

                contextMenu.rayLength = 0.5f;  // same as nav menu
                contextMenu.rayWidth = 0.015f;

                contextMenu.intersectionSphereSize = 0.03f;

                contextMenu.screenSpaceMenuFlag = true;

                // The bindings hold the menu reference. The desktop bindings' Update does nothing
                // until it is set.
                ToolSelectionInputBindingsDesktop inputBindings = controller.AddComponent<ToolSelectionInputBindingsDesktop>();
                inputBindings.contextMenu = contextMenu;
                // The desktop bindings build the menu's position and the mouse ray from this
                // camera.
                inputBindings.mainCamera = viewingSetup.GetCameraGO().GetComponent<Camera>();
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_STANDING || viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_SEATED || viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_SEATED_SINGLE_ONLY)
            {
                // Controllers without a hand adapter get button-driven HMD bindings. Tracked hands
                // fall through to the else branch.
                if (controller.GetComponent<InputAdapterHMDHand>() == null)
                {
                    ToolSelectionContextMenu contextMenu = controller.AddComponent<ToolSelectionContextMenu>();
                    contextMenu.rayPointer = controller.GetComponent<RayPointer.RayPointer>();

                    contextMenu.rayLength = 0.5f;
                    contextMenu.rayWidth = 0.01f;

                    contextMenu.intersectionSphereSize = 0.03f;

                    contextMenu.screenSpaceMenuFlag = false;

                    ToolSelectionInputBindingsHMD inputBindings = controller.AddComponent<ToolSelectionInputBindingsHMD>();
                    inputBindings.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                    inputBindings.contextMenu = contextMenu;
                }
                else
                {
                    // The menu settings are the same as for HMD controllers. For hands,
                    // ToolSelectionContextMenu.Start also attaches its icon to the palm joint.
                    ToolSelectionContextMenu contextMenu = controller.AddComponent<ToolSelectionContextMenu>();
                    contextMenu.rayPointer = controller.GetComponent<RayPointer.RayPointer>();

                    contextMenu.rayLength = 0.5f;
                    contextMenu.rayWidth = 0.01f;

                    contextMenu.intersectionSphereSize = 0.03f;

                    contextMenu.screenSpaceMenuFlag = false;

                    ToolSelectionInputBindingsHMDHand inputBindings = controller.AddComponent<ToolSelectionInputBindingsHMDHand>();
                    // The hand bindings take the adapter as InputAdapterHMDHand, whereas the other
                    // branches pass the base class.
                    inputBindings.inputAdapter = controller.GetComponent<InputAdapterHMDHand>();
                    inputBindings.contextMenu = contextMenu;

                }
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.FLYSTICK)
            {
                ToolSelectionContextMenu contextMenu = controller.AddComponent<ToolSelectionContextMenu>();
                contextMenu.rayPointer = controller.GetComponent<RayPointer.RayPointer>();

                contextMenu.rayLength = 0.5f;
                contextMenu.rayWidth = 0.01f;

                contextMenu.intersectionSphereSize = 0.03f;

                contextMenu.screenSpaceMenuFlag = false;

                ToolSelectionInputBindingsFlystick inputBindings = controller.AddComponent<ToolSelectionInputBindingsFlystick>();
                // A null adapter makes the Flystick bindings return at the top of every Update.
                inputBindings.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                inputBindings.contextMenu = contextMenu;
            }
        }
    }
}
