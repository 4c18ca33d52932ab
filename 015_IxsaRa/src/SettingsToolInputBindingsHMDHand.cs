/*
 * Hand-tracking bindings for a SettingsTool. ActivateTool selects the tool in this object's
 * ToolSelectionContextMenu. When the tool's menu opens, the menu is placed 0.6 units times the
 * camera's x scale in front of the main camera and sized by menuSize times the camera's world
 * scale. GetPalm returns the palm joint of this object's XRHandSkeletonDriver, or null.
 */
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.Core;
using TMPro;

public class SettingsToolInputBindingsHMDHand : MonoBehaviour
{
    public SettingsTool tool;
    private ToolSelectionContextMenu contextMenu;

    float menuSize = 0.5f;

    

    void Start()
    {
        tool.menuOpenEvent.AddListener(OnMenuOpenEvent);
    }

    void Update()
    {
    }

    public void ActivateTool()
    {
        contextMenu = GetComponent<ToolSelectionContextMenu>();
        if (tool != null)
        {
            contextMenu.SelectTool(tool);
        }
    }

    void OnMenuOpenEvent(bool flag)
    {
        if (flag)
        {
            // No lower bound on camera scale here; for example, lossyScale 0.05 puts the menu 0.03
            // ahead with scale 0.025.
            Vector3 menuPos = Camera.main.transform.position + Camera.main.transform.forward * 0.6f * Camera.main.transform.lossyScale.x;

            Quaternion menuRot = new Quaternion(0, 0, 0, 0);

            Vector3 menuScale = menuSize * Camera.main.transform.lossyScale;

            tool.SetMenuTransform(menuPos, menuRot, menuScale, true);
        }
    }

    GameObject GetPalm()
    {
        var settingsButtonObject = GetComponent<UnityEngine.XR.Hands.XRHandSkeletonDriver>();
        foreach (var jointTransform in settingsButtonObject.jointTransformReferences)
        {
            if (jointTransform.xrHandJointID == UnityEngine.XR.Hands.XRHandJointID.Palm)
            {
                return jointTransform.jointTransform.gameObject;
            }
        }

        return null;
    }
}
