using UnityEngine;
using IxsaRa.Core;

public class ViveXRTrackerPositionDebug : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void LateUpdate()
    {
        // Runs in LateUpdate so the shown pose comes after this frame's tracking updates.
        if (InfoDisplayManager.instance.onDemandInfoDisplay != null)
        {
            InfoDisplayManager.instance.onDemandInfoDisplay.Enable();
            InfoDisplayManager.instance.onDemandInfoDisplay.StartAutoHideTimer();
            // Local values, so they read relative to the parent and not the world.
            InfoDisplayManager.instance.onDemandInfoDisplay.AddEntry(string.Format("Tracker0 Pos: {0}", transform.localPosition));
            InfoDisplayManager.instance.onDemandInfoDisplay.AddEntry(string.Format("Tracker0 Rot: {0}", transform.localEulerAngles));
        }
    }
}
