/*
 * Hand-tracking bindings for a SceneSelectionTool. ActivateTool selects the tool in this object's
 * ToolSelectionContextMenu. When the tool's menu opens, the menu is placed in front of the main
 * camera and scaled to the camera's world scale. GetPalm returns the palm joint of this object's
 * XRHandSkeletonDriver, or null if none is listed.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.Hands;
using IxsaRa.Core;
using TMPro;

public class SceneSelectionToolInputBindingsHMDHand : MonoBehaviour
{
    public SceneSelectionTool tool;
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
           
            // Camera x scale is floored at 0.07. At 0.05 the menu sits 0.6 × 0.07 = 0.042 ahead
            // with scale 0.5 × 0.07 = 0.035; at a scale of 1 it sits 0.6 ahead with scale 0.5.
            Vector3 menuPos = Camera.main.transform.lossyScale.x > 0.07f ? (Camera.main.transform.position + Camera.main.transform.forward * 0.6f * Camera.main.transform.lossyScale.x) : (Camera.main.transform.position + Camera.main.transform.forward * 0.6f * 0.07f);

            Quaternion menuRot = new Quaternion(0, 0, 0, 0);

            Vector3 menuScale = Camera.main.transform.lossyScale.x > 0.07f ? menuSize * Camera.main.transform.lossyScale : menuSize * new Vector3(0.07f, 0.07f, 0.07f);

            tool.SetMenuTransform(menuPos, menuRot, menuScale, true);
        }
    }

    GameObject GetPalm()
    {
        var settingsButtonObject = GetComponent<XRHandSkeletonDriver>();
        foreach (var jointTransform in settingsButtonObject.jointTransformReferences)
        {
            if (jointTransform.xrHandJointID == XRHandJointID.Palm)
            {
                return jointTransform.jointTransform.gameObject;
            }
        }

        return null;
    }

}
