/*
 * Builds an EditTool with shared settings and a ray sized by device, then adds the matching input
 * binding. Desktop uses a 20-unit, 0.015-wide ray and a camera-driven binding. Oculus or Vive use
 * a 10-unit, 0.01-wide ray and a binding fed by the controller's input adapter. The tool is added
 * first because each binding stores a reference to it.
 */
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
        bool desktop = viewingSetup.deviceType == ViewingSetup.DeviceType.DESKTOP;
        bool headset = viewingSetup.deviceType == ViewingSetup.DeviceType.OCULUS || viewingSetup.deviceType == ViewingSetup.DeviceType.VIVE;
        // Mobile, Leap hand and any other type return here before anything is added.
        if (!desktop && !headset)
        {
            return;
        }

        EditTool tool = controller.AddComponent<EditTool>();
        tool.rayPointer = controller.GetComponent<RayPointer>();
        // Example: desktop gives rayLength 20 and rayWidth 0.015, a headset gives 10 and 0.01.
        tool.rayLength = desktop ? 20 : 10;
        tool.rayWidth = desktop ? .015f : .01f;
        tool.intersectionSphereSize = .03f;
        tool.EnableGeometryRaycast(true);
        tool.EnableUIRaycast(true);

        if (desktop)
        {
            EditToolInputBindingsDesktop inputBindingsDesktop = controller.AddComponent<EditToolInputBindingsDesktop>();
            inputBindingsDesktop.tool = tool;
            inputBindingsDesktop.mainCamera = viewingSetup.GetCameraGO().GetComponent<Camera>();
        }
        else
        {
            EditToolInputBindingsHMD inputBindingsHMD = controller.AddComponent<EditToolInputBindingsHMD>();
            inputBindingsHMD.inputAdapter = controller.GetComponent<InputAdapterBaseClass>();
            inputBindingsHMD.tool = tool;
        }
    }
}
