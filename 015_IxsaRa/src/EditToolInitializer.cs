using UnityEngine;
using IxsaRa.ViewingSetupModule;

/// <summary>
/// Adds no components for any device.
/// </summary>
public class EditToolInitializer : ToolInitializerBaseClass
{
    public override void InitTool(GameObject controller, ViewingSetup viewingSetup)
    {
    }
}
