/*
 * Attaches a MeasurementTool and one matching input-binding component to a controller, with ray
 * settings picked by the viewing setup's device type. On Desktop and MobileTerminal a camera
 * object must exist; the ray length starts at the far clip and follows
 * farPlaneValueHasChangedEvent from then on. On the HMD types and Flystick the ray length is fixed
 * at 10. HMD controllers that carry an InputAdapterHMDHand get no tool, and device types not
 * listed get nothing.
 */
using UnityEngine;
using UnityEngine.XR.Hands;
using IxsaRa.Core;
using IxsaRa.InputSystem;
using IxsaRa.UI;
using DeviceType = IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType;

namespace IxsaRa.Core
{
    /// <summary>
    /// Each InitTool call adds new components, so calling it twice on one controller gives two
    /// tools.
    /// </summary>
    public class MeasurementToolInitializer : ToolInitializerBaseClass
    {
        // We add the MeasurementTool Components depending on ViewingSetup
        override public void InitTool(GameObject controller, ViewingSetupModule.ViewingSetup viewingSetup)
        {
            // DEVICE TYPE: Desktop
            if (viewingSetup.deviceType == DeviceType.DESKTOP)
            {
                // Without a camera object, nothing is added for Desktop, because the bindings need
                // the camera to turn the mouse position into a ray.
                GameObject mainCamera = viewingSetup.GetCameraGO();
                if (mainCamera != null)
                {
                    #region init_tool
                    // Tool
                    var _tool = controller.AddComponent<MeasurementTool>();
                    _tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    _tool.rayLength = viewingSetup.GetFarClip();
                    _tool.rayWidth = 0.015f;
                    _tool.intersectionSphereSize = 0.03f;
                    // Only scene geometry is hit; UI raycasts are off, so measurement points never
                    // land on UI panels.
                    _tool.EnableGeometryRaycast(true);
                    _tool.EnableUIRaycast(false);

                    // InputBindingsDesktop
                    var inputBindingsDesktop = controller.AddComponent<MeasurementToolInputBindingsDesktop>();
                    inputBindingsDesktop.tool = _tool;
                    inputBindingsDesktop.mainCamera = mainCamera.GetComponent<Camera>();

                    // Register Far Plane Changed Event
                    viewingSetup.farPlaneValueHasChangedEvent.AddListener((far) => {
                        // The lambda captures this _tool, so later far-plane changes keep the
                        // measuring ray as long as the far clip.
                        _tool.rayLength = far;
                    });
                    #endregion

                    #region init_display
                    // Append Input Binding Display
                    if (InfoDisplayManager.instance.inputBindingsDisplay != null)
                    {
                        // The empty entry puts a blank line before this tool's section in the
                        // bindings display.
                        InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("");
                        InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("<b>Measurement Tool Bindings</b>");
                        InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("C: Clear Measurement");
                    }
                    #endregion
                }
            }
            // DEVICE TYPE: MobileTerminal
            else if (viewingSetup.deviceType == DeviceType.MOBILE_TERMINAL)
            {
                // As on Desktop, a missing camera object means no tool is added.
                GameObject mainCamera = viewingSetup.GetCameraGO();
                if (mainCamera != null)
                {
                    #region init_tool
                    // Tool
                    var _tool = controller.AddComponent<MeasurementTool>();
                    _tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    _tool.rayLength = viewingSetup.GetFarClip();
                    _tool.rayWidth = 0.015f;
                    _tool.intersectionSphereSize = 0.03f;
                    _tool.EnableGeometryRaycast(true);
                    _tool.EnableUIRaycast(false);

                    // InputBindingsMobiles
                    var inputBindingsMobiles = controller.AddComponent<MeasurementToolInputBindingsMobiles>();
                    inputBindingsMobiles.tool = _tool;
                    inputBindingsMobiles.mainCamera = mainCamera.GetComponent<Camera>();

                    // The tool starts disabled. The mobile bindings' Update returns early while
                    // tool.enabled is false, so touches do nothing until the tool is enabled
                    // elsewhere.
                    _tool.enabled = false;

                    // Register Far Plane Changed Event
                    viewingSetup.farPlaneValueHasChangedEvent.AddListener((far) => {
                        _tool.rayLength = far;
                    });
                    #endregion
                }
            }
            // DEVICE TYPE: HMD (OpenXR)
            else if (viewingSetup.deviceType == DeviceType.HMD_OPEN_XR || viewingSetup.deviceType == DeviceType.HMD_OCULUS_XR || viewingSetup.deviceType == DeviceType.HMD_WaveVR_XR)
            {
                // Hand-tracked controllers are skipped; only controllers without
                // InputAdapterHMDHand get a measurement tool.
                if (controller.GetComponent<InputAdapterHMDHand>() == null)
                {
                    #region init_tool
                    // Tool
                    var _tool = controller.AddComponent<MeasurementTool>();
                    _tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    // HMD rays use a fixed 10 with no far-plane listener, so a far-clip change
                    // does not affect them.
                    _tool.rayLength = 10f;
                    _tool.rayWidth = 0.010f;
                    _tool.intersectionSphereSize = 0.03f;
                    _tool.EnableGeometryRaycast(true);
                    _tool.EnableUIRaycast(false);

                    // InputBindingsHMD
                    var inputBindings = controller.AddComponent<MeasurementToolInputBindingsHMD>();
                    // The adapter is fetched by its base type, so any adapter subclass on the
                    // controller is used.
                    inputBindings.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                    inputBindings.tool = _tool;
                    #endregion
                }
            }
            // DEVICE TYPE: Flystick
            else if (viewingSetup.deviceType == DeviceType.FLYSTICK)
            {
                #region init_tool
                // Tool
                var _tool = controller.AddComponent<MeasurementTool>();
                // Unlike the Desktop and MobileTerminal branches, Flystick needs no camera object
                // and always adds the tool.
                _tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                _tool.rayLength = 10f;
                _tool.rayWidth = 0.01f;
                _tool.intersectionSphereSize = 0.03f;
                _tool.EnableGeometryRaycast(true);
                _tool.EnableUIRaycast(false);

                // InputBindingsFlystick
                var inputBindings = controller.AddComponent<MeasurementToolInputBindingsFlystick>();
                inputBindings.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                inputBindings.tool = _tool;
                #endregion
            }
        }
    }
}
