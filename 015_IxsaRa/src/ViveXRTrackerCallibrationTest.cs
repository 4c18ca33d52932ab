/*
 * Each frame, shows this object's position and rotation relative to refGO on the on-demand info
 * display, and does nothing while refGO is unset.
 */
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;

public class ViveXRTrackerCallibrationTest : MonoBehaviour
{
    public GameObject refGO;
    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        if (refGO == null)
        {
            return;
        }

        // Multiplying by the inverse of refGO's local-to-world matrix gives this object's pose in
        // refGO's frame; for example, identical transforms give zero position and zero rotation.
        Matrix4x4 mat = refGO.transform.localToWorldMatrix.inverse * gameObject.transform.localToWorldMatrix;

        if (InfoDisplayManager.instance.onDemandInfoDisplay != null)
        {
            InfoDisplayManager.instance.onDemandInfoDisplay.Enable();
            InfoDisplayManager.instance.onDemandInfoDisplay.StartAutoHideTimer();
            InfoDisplayManager.instance.onDemandInfoDisplay.AddEntry(string.Format("Offset Pos: {0}", mat.GetPosition()));
            InfoDisplayManager.instance.onDemandInfoDisplay.AddEntry(string.Format("Offset Rot: {0}", mat.rotation.eulerAngles));
        }
    }
}
