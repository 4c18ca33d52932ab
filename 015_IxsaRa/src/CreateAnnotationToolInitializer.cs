/*
 * Attaches a CreateAnnotationTool and an input binding component to a controller object, choosing
 * both by the viewing setup's device type. Desktop and mobile get a 20-unit, 0.015-wide ray.
 * Oculus, Vive and Leap hand get a 10-unit, 0.01-wide ray, and their binding reads from the
 * controller's input adapter. In every branch the tool is added before its binding, because the
 * binding stores a reference to it. Device types not listed get nothing.
 */
using UnityEngine;
using IxsaRa.ViewingSetupModule;
using IxsaRa.InputSystem;
using IxsaRa.Core;
using IxsaRa.RayPointer;
using IxsaRa.UI;

public class CreateAnnotationToolInitializer : ToolInitializerBaseClass
{
    public override void InitTool(GameObject controller, IxsaRa.ViewingSetupModule.ViewingSetup viewingSetup)
    {
        Debug.Log("Create Content frame tool is initialized");
        switch (viewingSetup.deviceType)
        {
            case ViewingSetup.DeviceType.DESKTOP:

                CreateAnnotationTool tool = controller.AddComponent<CreateAnnotationTool>();
                tool.rayPointer = controller.GetComponent<RayPointer>();
                tool.rayLength = 20;
                tool.rayWidth = .015f;
                tool.intersectionSphereSize = .03f;
                tool.EnableGeometryRaycast(true);
                tool.EnableUIRaycast(true);

                CreateAnnotationToolInputBindingsDesktop inputBindingsDesktop =
                controller.AddComponent<CreateAnnotationToolInputBindingsDesktop>();
                inputBindingsDesktop.tool = tool;
                // The desktop binding is given the Camera found on the viewing setup's camera
                // GameObject.
                inputBindingsDesktop.mainCamera = viewingSetup.GetCameraGO().GetComponent<Camera>();
                break;

            case ViewingSetup.DeviceType.MOBILE:

                CreateAnnotationTool tool2 = controller.AddComponent<CreateAnnotationTool>();
                tool2.rayPointer = controller.GetComponent<RayPointer>();
                tool2.rayLength = 20;
                tool2.rayWidth = .015f;
                tool2.intersectionSphereSize = .03f;
                tool2.EnableGeometryRaycast(true);
                tool2.EnableUIRaycast(true);

                CreateAnnotationToolBindingsMobiles inputBindingsMobile =
                controller.AddComponent<CreateAnnotationToolBindingsMobiles>();
                inputBindingsMobile.tool = tool2;
                inputBindingsMobile.mainCamera = viewingSetup.GetCameraGO().GetComponent<Camera>();
                //disabling tool asnd favoring mobile inpute adapter script tool handling
                tool2.enabled = false;
                break;

            case ViewingSetup.DeviceType.OCULUS:
            case ViewingSetup.DeviceType.VIVE:
            case ViewingSetup.DeviceType.LEAP_HAND:
                // A controller that already has an InputAdapterHMDHand gets neither tool nor
                // binding, so this case leaves it unchanged.
                if (controller.GetComponent<InputAdapterHMDHand>() != null)
                {
                    //deactivate, if inputAdapterHMDHands own handling is activated (pinch gestures)
                }
                else
                {
                CreateAnnotationTool tool3 = controller.AddComponent<CreateAnnotationTool>();
                tool3.rayPointer = controller.GetComponent<RayPointer>();
                // Headset rays are shorter and thinner than desktop and mobile rays: 10 units long
                // and 0.01 wide instead of 20 and 0.015.
                tool3.rayLength = 10;
                tool3.rayWidth = .01f;
                tool3.intersectionSphereSize = .03f;
                tool3.EnableGeometryRaycast(true);
                tool3.EnableUIRaycast(true);

                CreateAnnotationToolBindingsHMD inputBindingsHMD = controller.AddComponent<CreateAnnotationToolBindingsHMD>();
                // The HMD binding takes whatever InputAdapterBaseClass sits on the controller, not
                // a camera.
                inputBindingsHMD.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
                inputBindingsHMD.tool = tool3;
                }
                break;
        }
    }
}
