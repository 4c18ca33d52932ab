using UnityEngine;
using IxsaRa.ViewingSetupModule;
using IxsaRa.Core;
using IxsaRa.UI;
using IxsaRa.InputSystem;
using IxsaRa.RayPointer;

/// <summary>
/// Adds an EditTool with the mouse bindings on desktop or the controller bindings on a headset;
/// other device types get no tool.
/// </summary>
public class EditToolInitializer : ToolInitializerBaseClass
{
    public override void InitTool(GameObject controller, ViewingSetup viewingSetup)
    {
        if (viewingSetup.deviceType == ViewingSetup.DeviceType.DESKTOP)
        {
            EditTool tool = controller.AddComponent<EditTool>();
            tool.rayPointer = controller.GetComponent<RayPointer>();
            tool.rayLength = 20;
            tool.rayWidth = .015f;
            tool.intersectionSphereSize = .03f;
            tool.EnableGeometryRaycast(true);
            tool.EnableUIRaycast(true);

            EditToolInputBindingsDesktop inputBindingsDesktop = controller.AddComponent<EditToolInputBindingsDesktop>();
            inputBindingsDesktop.tool = tool;
            inputBindingsDesktop.mainCamera = viewingSetup.GetCameraGO().GetComponent<Camera>();
        }
        else if (viewingSetup.deviceType == ViewingSetup.DeviceType.OCULUS || viewingSetup.deviceType == ViewingSetup.DeviceType.VIVE)
        {
            EditTool tool = controller.AddComponent<EditTool>();
            tool.rayPointer = controller.GetComponent<RayPointer>();
            tool.rayLength = 10;
            tool.rayWidth = .01f;
            tool.intersectionSphereSize = .03f;
            tool.EnableGeometryRaycast(true);
            tool.EnableUIRaycast(true);

            EditToolInputBindingsHMD inputBindingsHMD = controller.AddComponent<EditToolInputBindingsHMD>();
            inputBindingsHMD.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
            inputBindingsHMD.tool = tool;
        }
    }
}
