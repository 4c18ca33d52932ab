/*
 * Adds a SceneSelectionTool and the input bindings that fit the viewing setup's device type to the
 * given controller object, then configures them. Desktop and mobile setups need the setup's first
 * camera and get a ray 100 long and 0.015 wide. HMD and flystick setups get a ray 25 long and 0.01
 * wide. For HMD setups a hand input adapter takes precedence over a controller adapter. Every
 * branch switches geometry raycasts off and UI raycasts on, and takes the ray pointer from the
 * controller's own RayPointer component.
 */
using UnityEngine;


namespace IxsaRa.Core
{
    /// <summary>
    /// Auto-generates necessary components for applications using the IxsaRa framework when the scene selection tool is used.
    /// </summary>
    public class SceneSelectionToolInitializer : ToolInitializerBaseClass
    {
        /// <summary>
        /// See original.
        /// </summary>
        public override void InitTool(GameObject controller, ViewingSetupModule.ViewingSetup viewingSetup)
        {
            // Device types not matched by this chain add nothing.
            if(viewingSetup.deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.DESKTOP)
            {
                // Camera index 0 serves as the main camera, and without it no tool is added.
                GameObject mainCamGO = viewingSetup.GetCameraGO(0);
                if(mainCamGO != null)
                {
                    SceneSelectionTool option = controller.AddComponent<SceneSelectionTool>();
                    option.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    option.rayLength = 100.0f;
                    option.rayWidth = 0.015f;
                    option.intersectionSphereSize = 0.03f;
                    option.EnableGeometryRaycast(false);
                    option.EnableUIRaycast(true);

                    // AddComponent runs the bindings' Awake at once but Start only later, so
                    // assigning tool here comes in time for Start to subscribe to menuOpenEvent.
                    SceneSelectionToolInputBindingsDesktop bindings = controller.AddComponent<SceneSelectionToolInputBindingsDesktop>();
                    bindings.tool = option;
                    bindings.mainCamera = mainCamGO.GetComponent<Camera>();
                }
            }
            else if(viewingSetup.deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.MOBILE)
            {
                GameObject mainCamGO = viewingSetup.GetCameraGO(0);
                if(mainCamGO != null)
                {
                    SceneSelectionTool option = controller.AddComponent<SceneSelectionTool>();
                    option.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    option.rayLength = 100.0f;
                    option.rayWidth = 0.015f;
                    option.intersectionSphereSize = 0.03f;
                    option.EnableGeometryRaycast(false);
                    option.EnableUIRaycast(true);
                    option.enabled = false;

                    // The mobile bindings cast their rays through this camera, so it must come
                    // from the same camera object.
                    SceneSelectionToolInputBindingsMobiles bindings = controller.AddComponent<SceneSelectionToolInputBindingsMobiles>();
                    bindings.tool = option;
                    bindings.mainCamera = mainCamGO.GetComponent<Camera>();
                    option.enabled = false;
                }
            }
            else if(viewingSetup.deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.HMD_CONTROLLER
                 || viewingSetup.deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.HMD_HAND
                 || viewingSetup.deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.HMD_CONTROLLER_AND_HAND)
            {
                // The hand adapter is checked first, so a controller that carries both adapters
                // gets hand bindings.
                if(controller.GetComponent<InputSystem.InputAdapterHMDHand>() != null) // hand gestures
                {
                    SceneSelectionTool option = controller.AddComponent<SceneSelectionTool>();
                    option.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    option.rayLength = 25.0f;
                    option.rayWidth = 0.01f;
                    option.intersectionSphereSize = 0.03f;
                    option.EnableGeometryRaycast(false);
                    option.EnableUIRaycast(true);
                    option.enabled = false;

                    // The hand bindings receive ActivateTool from a GrabFromBeneathHead gesture
                    // event only when such a component exists among the controller's children;
                    // otherwise nothing is subscribed.
                    global::SceneSelectionToolInputBindingsHMDHand bindings = controller.AddComponent<global::SceneSelectionToolInputBindingsHMDHand>();
                    controller.GetComponentInChildren<global::GrabFromBeneathHead>()?.complexGesturePerformed.AddListener(bindings.ActivateTool);
                    bindings.tool = option;
                }
                else if(controller.GetComponent<InputSystem.InputAdapterHMDController>() != null) // controller
                {
                    SceneSelectionTool option = controller.AddComponent<SceneSelectionTool>();
                    option.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    option.rayLength = 25.0f;
                    option.rayWidth = 0.01f;
                    option.intersectionSphereSize = 0.03f;
                    option.EnableGeometryRaycast(false);
                    option.EnableUIRaycast(true);

                    SceneSelectionToolInputBindingsHMD bindings = controller.AddComponent<SceneSelectionToolInputBindingsHMD>();
                    // The adapter is fetched through its base class, so whichever adapter the
                    // controller carries is used.
                    bindings.inputAdapter = controller.GetComponent<InputSystem.InputAdapterBaseClass>();
                    bindings.tool = option;
                }
            }
            else if(viewingSetup.deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.FLYSTICKS)
            {
                // Flysticks need no camera, because their bindings cast along the controller's own
                // forward axis.
                SceneSelectionTool option = controller.AddComponent<SceneSelectionTool>();
                option.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                option.rayLength = 25.0f;
                option.rayWidth = 0.01f;
                option.intersectionSphereSize = 0.03f;
                option.EnableGeometryRaycast(false);
                option.EnableUIRaycast(true);

                SceneSelectionToolInputBindingsFlystick bindings = controller.AddComponent<SceneSelectionToolInputBindingsFlystick>();
                bindings.inputAdapter = controller.GetComponent<InputSystem.InputAdapterBaseClass>();
                bindings.tool = option;
            }
        }
    }
}
