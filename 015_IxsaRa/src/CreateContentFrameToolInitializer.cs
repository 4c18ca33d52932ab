/*
 * Attaches a CreateContentFrameTool and matching input bindings to a controller, depending on the
 * viewing setup's device type. Only two paths exist. Desktop gets a 20-unit, 0.015-wide ray with
 * camera-based bindings. Oculus and Vive get a 10-unit, 0.01-wide ray with bindings fed by the
 * controller's input adapter. Every other type, including mobile and Leap hand, leaves the
 * controller unchanged. The tool is created before its binding because the binding keeps a
 * reference to it.
 */
using UnityEngine;
using IxsaRa.ViewingSetupModule;
using IxsaRa.InputSystem;
using IxsaRa.Core;
using IxsaRa.RayPointer;


public class CreateContentFrameToolInitializer : ToolInitializerBaseClass
{
    public override void InitTool(GameObject controller, ViewingSetup viewingSetup)
    {
        switch (viewingSetup.deviceType)
        {
            case ViewingSetup.DeviceType.DESKTOP:

                CreateContentFrameTool tool = controller.AddComponent<CreateContentFrameTool>();
                tool.rayPointer = controller.GetComponent<RayPointer>();
                tool.rayLength = 20;
                tool.rayWidth = .015f;
                tool.intersectionSphereSize = .03f;
                tool.EnableGeometryRaycast(true);
                tool.EnableUIRaycast(true);

                CreateContentFrameToolInputBindingsDesktop inputBindingsDesktop =
                controller.AddComponent<CreateContentFrameToolInputBindingsDesktop>();
                inputBindingsDesktop.tool = tool;
                inputBindingsDesktop.mainCamera = viewingSetup.GetCameraGO().GetComponent<Camera>();
                break;

            case ViewingSetup.DeviceType.OCULUS:
            case ViewingSetup.DeviceType.VIVE:
                // If the controller carries an InputAdapterHMDHand, no tool or binding is added
                // for Oculus or Vive.
                if (controller.GetComponent<InputAdapterHMDHand>() != null)
                {
                    //deactivate, if inputAdapterHMDHands own handling is activated (pinch gestures)
                }
                else
                {
                    CreateContentFrameTool tool3 = controller.AddComponent<CreateContentFrameTool>();
                    tool3.rayPointer = controller.GetComponent<RayPointer>();
                    tool3.rayLength = 10;
                    tool3.rayWidth = .01f;
                    tool3.intersectionSphereSize = .03f;
                    tool3.EnableGeometryRaycast(true);
                    tool3.EnableUIRaycast(true);

                    CreateContentFrameToolBindingsHMD inputBindingsHMD = controller.AddComponent<CreateContentFrameToolBindingsHMD>();
                    inputBindingsHMD.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                    inputBindingsHMD.tool = tool3;
                }
                break;
        }
    }
}
