/*
 * Adds a ScribbleTool and the matching input bindings component to a controller object, chosen by
 * the viewing setup's device type, and sets ray width, length and raycast targets for each.
 * Desktop and Mobiles rays reach the far clip plane and follow later far plane changes, while HMD,
 * HMD_Standalone, PBD and Flystick use a fixed 1.0 ray. Desktop also lists its key bindings in the
 * info display. Any other device type gets no tool.
 */
using UnityEngine;
using UnityEngine.InputSystem.XR;
using IxsaRa.InputSystem;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    public class ScribbleToolInitializer : ToolInitializerBaseClass
    {
        public override void InitTool(GameObject controller, ViewingSetup viewingSetup)
        {
            if (viewingSetup.deviceType == ViewingSetup.DeviceType.Desktop)
            {
                // setup tool
                ScribbleTool tool = controller.AddComponent<ScribbleTool>();
                {
                    // The tool uses whatever RayPointer component already sits on the controller.
                    tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    tool.rayLength = viewingSetup.GetFarClip();
                    tool.rayWidth = 0.015f;
                    tool.intersectionSphereSize = 0.03f;
                    tool.EnableGeometryRaycast(true);
                    // Only scene geometry is raycast, not UI, so points land on objects.
                    tool.EnableUIRaycast(false);
                }

                // setup input bindings
                ScribbleToolInputBindingsDesktop toolInputBindings = controller.AddComponent<ScribbleToolInputBindingsDesktop>();
                {
                    toolInputBindings.tool = tool;
                    toolInputBindings.mainCamera = viewingSetup.GetCameraGO().GetComponent<Camera>();
                }

                // react to viewing setup far plane change event
                viewingSetup.farPlaneValueHasChangedEvent.AddListener((far) =>
                {
                    // Keeps the ray reaching the far clip plane after it changes.
                    tool.rayLength = far;
                });

                // add info display
                if (InfoDisplayManager.instance.inputBindingsDisplay != null)
                {
                    // The empty entry separates this block from earlier entries in the display.
                    InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("");
                    InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("<b>Scribble Tool Bindings</b>");
                    InfoDisplayManager.instance.inputBindingsDisplay.AddEntry("C: Clear Scribble");
                }
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.Mobiles)
            {
                // setup tool
                ScribbleTool tool = controller.AddComponent<ScribbleTool>();
                {
                    tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    tool.rayLength = viewingSetup.GetFarClip();
                    tool.rayWidth = 0.015f;
                    tool.intersectionSphereSize = 0.03f;
                    tool.EnableGeometryRaycast(true);
                    tool.EnableUIRaycast(false);

                    // On mobiles the tool starts disabled. ScribbleToolInputBindingsMobiles
                    // returns early while tool.enabled is false, so drawing waits until the
                    // component is enabled elsewhere.
                    tool.enabled = false;
                }

                // setup input bindings
                ScribbleToolInputBindingsMobiles toolInputBindings = controller.AddComponent<ScribbleToolInputBindingsMobiles>();
                {
                    toolInputBindings.tool = tool;
                    toolInputBindings.mainCamera = viewingSetup.GetCameraGO().GetComponent<Camera>();
                }

                // react to viewing setup far plane change event
                viewingSetup.farPlaneValueHasChangedEvent.AddListener((far) =>
                {
                    tool.rayLength = far;
                });
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.HMD || viewingSetup.deviceType == ViewingSetup.DeviceType.HMD_Standalone || viewingSetup.deviceType == ViewingSetup.DeviceType.PBD)
            {
                // only for input adpater for controllers
                if (controller.GetComponent<InputAdapterHMDHand>() == null)
                {
                    // setup tool
                    ScribbleTool tool = controller.AddComponent<ScribbleTool>();
                    {
                        // This branch is reached only for controllers without an
                        // InputAdapterHMDHand, so hand-tracked controllers get no scribble tool
                        // here.
                        tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                        tool.rayWidth = 0.01f;
                        tool.intersectionSphereSize = 0.03f;
                        // A fixed one-unit ray not tied to the far clip plane. Without a hit,
                        // points land one unit ahead, times scale.
                        tool.rayLength = 1.0f;
                        tool.EnableGeometryRaycast(true);
                        tool.EnableUIRaycast(false);
                    }

                    // setup input bindings
                    ScribbleToolInputBindingsHMD toolInputBindings = controller.AddComponent<ScribbleToolInputBindingsHMD>();
                    {
                        // The bindings read the trigger and buttons through the controller's
                        // InputAdapterBaseClass component.
                        toolInputBindings.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                        toolInputBindings.tool = tool;
                    }
                }
            }
            else if (viewingSetup.deviceType == ViewingSetup.DeviceType.Flystick)
            {
                // setup tool
                ScribbleTool tool = controller.AddComponent<ScribbleTool>();
                {
                    tool.rayPointer = controller.GetComponent<RayPointer.RayPointer>();
                    // Like the HMD branch, Flystick uses a fixed 1.0 ray and does not listen for
                    // far plane changes.
                    tool.rayLength = 1.0f;
                    tool.rayWidth = 0.01f;
                    tool.intersectionSphereSize = 0.03f;
                    tool.EnableGeometryRaycast(true);
                    tool.EnableUIRaycast(false);
                }

                // setup input bindings
                ScribbleToolInputBindingsFlystick toolInputBindings = controller.AddComponent<ScribbleToolInputBindingsFlystick>();
                {
                    toolInputBindings.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                    toolInputBindings.tool = tool;
                }
            }
        }
    }
}
