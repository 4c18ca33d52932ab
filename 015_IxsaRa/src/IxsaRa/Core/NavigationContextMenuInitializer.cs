/*
 * Adds a NavigationContextMenu to a controller and wires it to the controller's RayPointer for
 * standalone, HMD and Flystick device types. Standalone gets a screen-space menu with a 0.015 ray
 * width, and the other types get a world-space menu with a 0.01 width. Mobile handheld and any
 * unlisted type get no menu.
 */
using UnityEngine;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    public class NavigationContextMenuInitializer : ToolInitializerBaseClass
    {
        public override void InitTool(GameObject go, ViewingSetup viewingSetup)
        {
            if (viewingSetup.deviceType == ViewingSetup.DeviceType.STANDALONE)
            {
                // On standalone the menu is added only when the viewing setup has a camera object.
                if (viewingSetup.GetCameraGO() != null)
                {
                    NavigationContextMenu menu = go.AddComponent<NavigationContextMenu>();
                    // This is null if the controller has no RayPointer.
                    menu.rayPointer = go.GetComponent<RayPointer.RayPointer>();

                    menu.rayLength = 0.5f;
                    menu.rayWidth = 0.015f;

                    menu.intersectionSphereSize = 0.03f;

                    menu.screenSpaceMenuFlag = true;
                }
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_STANDING || viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_SEATED || viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_SEATED_SINGLE_ONLY || viewingSetup.deviceType == ViewingSetup.DeviceType.FLYSTICK)
            {
                NavigationContextMenu menu = go.AddComponent<NavigationContextMenu>();
                menu.rayPointer = go.GetComponent<RayPointer.RayPointer>();

                menu.rayLength = 0.5f;
                menu.rayWidth = 0.01f;

                menu.intersectionSphereSize = 0.03f;

                menu.screenSpaceMenuFlag = false;
            }
        }
    }
}
