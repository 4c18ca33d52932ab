/*
 * Attaches a RayPointerTool and one matching input-binding component to a controller according to
 * the viewing setup's device type. Geometry and UI raycasts are both on for every device. On
 * Desktop and MobileTerminal the ray length follows the far clip through
 * farPlaneValueHasChangedEvent; on the HMD types and Flystick it is fixed at 10. MobileTerminal
 * and hand-tracked HMD controllers get a tool only while the session state is SCENE. Device types
 * not listed get nothing.
 */
using IxsaRa.InputSystem;
using UnityEngine;
using IxsaRa.ViewingSetupModule;
using DeviceType = IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType;

namespace IxsaRa.Core
{
    public class RayPointerToolInitializer : ToolInitializerBaseClass
    {

        override public void InitTool(GameObject controller, ViewingSetupModule.ViewingSetup viewingSetup)
        {
            // Looked up once; only the HMD branch uses it, to choose between controller and hand
            // bindings.
            var handAdapterHMD = controller.GetComponent<InputAdapterHMDHand>();

            if (viewingSetup.deviceType == DeviceType.DESKTOP)
            {
                // Tool
                var _tool = controller.AddComponent<RayPointerTool>();
                _tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                _tool.rayLength = viewingSetup.GetFarClip();
                _tool.rayWidth = 0.015f;
                // Desktop uses an intersection sphere of 0.01; the other devices use 0.03.
                _tool.intersectionSphereSize = 0.01f;
                _tool.EnableGeometryRaycast(true);
                // Unlike the measurement tool, this pointer also hits UI, so it can drive UI
                // elements.
                _tool.EnableUIRaycast(true);


                // RayPointerToolInputBindingsDesktop
                var inputBindings = controller.AddComponent<RayPointerToolInputBindingsDesktop>();
                inputBindings.tool = _tool;
                inputBindings.mainCamera = viewingSetup.GetCameraGO().GetComponent<Camera>();

                // Register Far Plane Changed Event
                viewingSetup.farPlaneValueHasChangedEvent.AddListener((far) => {
                    _tool.rayLength = far;
                });
            }
            // DEVICE TYPE: MobileTerminal
            else if (viewingSetup.deviceType == DeviceType.MOBILE_TERMINAL)
            {
                // Outside the SCENE session state, a mobile controller gets no pointer tool.
                if(ApplicationManager.instance.GetSessionState() == ApplicationManager.SessionState.SCENE)
                {

                    GameObject mainCamera = viewingSetup.GetCameraGO();

                    // Tool
                    var _tool = controller.AddComponent<RayPointerTool>();
                    _tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    _tool.rayLength = viewingSetup.GetFarClip();
                    _tool.rayWidth = 0.015f;
                    _tool.intersectionSphereSize = 0.03f;
                    _tool.EnableGeometryRaycast(true);
                    _tool.EnableUIRaycast(true);

                    // The mobile tool starts disabled, as the mobile measurement tool does.
                    _tool.enabled = false;

                    // RayPointerMobilesInputBindings
                    var inputBindingsMobiles = controller.AddComponent<RayPointerToolInputBindingsMobiles>();
                    inputBindingsMobiles.tool = _tool;
                    inputBindingsMobiles.mainCamera = viewingSetup.GetCameraGO().GetComponent<Camera>();

                    // Register Far Plane Changed Event
                    viewingSetup.farPlaneValueHasChangedEvent.AddListener((far) => {
                        _tool.rayLength = far;
                    });
                }
            }
            // DEVICE TYPE: HMD (OpenXR)
            else if (viewingSetup.deviceType == DeviceType.HMD_OPEN_XR || viewingSetup.deviceType == DeviceType.HMD_OCULUS_XR || viewingSetup.deviceType == DeviceType.HMD_WaveVR_XR)
            {
                // A controller without a hand adapter gets controller bindings, always. A
                // hand-tracked one gets hand bindings, but only in the SCENE state.
                if(handAdapterHMD == null)
                {
                    // Tool
                    var _tool = controller.AddComponent<RayPointerTool>();
                    _tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    _tool.rayLength = 10f;
                    _tool.rayWidth = 0.01f;
                    _tool.intersectionSphereSize = 0.03f;
                    _tool.EnableGeometryRaycast(true);
                    _tool.EnableUIRaycast(true);

                    // RayPointerToolInputBindingsHMD
                    var inputBindingsHMD = controller.AddComponent<RayPointerToolInputBindingsHMD>();
                    // Here the adapter is fetched as InputAdapterHMDController, not by the base
                    // type.
                    inputBindingsHMD.inputAdapter = controller.GetComponent<InputAdapterHMDController>();
                    inputBindingsHMD.tool = _tool;
                }
                else
                {
                    if (ApplicationManager.instance.GetSessionState() == ApplicationManager.SessionState.SCENE)
                    {
                        // Tool
                        var _tool = controller.AddComponent<RayPointerTool>();
                        _tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                        _tool.rayLength = 10f;
                        _tool.rayWidth = 0.01f;
                        _tool.intersectionSphereSize = 0.03f;
                        _tool.EnableGeometryRaycast(true);
                        _tool.EnableUIRaycast(true);

                        // RayPointerToolInputBindingsHMDHand
                        var inputBindingsHMDHand = controller.AddComponent<RayPointerToolInputBindingsHMDHand>();
                        // The hand bindings receive the same hand adapter whose presence chose
                        // this branch.
                        inputBindingsHMDHand.inputAdapter = controller.GetComponent<InputAdapterHMDHand>();
                        inputBindingsHMDHand.tool = _tool;
                    }
                }
            }
            // DEVICE TYPE: Flystick
            else if (viewingSetup.deviceType == DeviceType.FLYSTICK)
            {
                // Tool
                var _tool = controller.AddComponent<RayPointerTool>();
                _tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                _tool.rayLength = 10f;
                _tool.rayWidth = 0.01f;
                _tool.intersectionSphereSize = 0.03f;
                _tool.EnableGeometryRaycast(true);
                _tool.EnableUIRaycast(true);

                // RayPointerToolInputBindingsFlystick
                var inputBindingsFlystick = controller.AddComponent<RayPointerToolInputBindingsFlystick>();
                // Flystick bindings take the adapter by its base type, and the tool is added with
                // no camera or session check.
                inputBindingsFlystick.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                inputBindingsFlystick.tool = _tool;
            }
        }
    }
}
