/*
 * Subtracts a fixed per-channel threshold from the incoming parameter, clamped at zero, before the
 * base node's update uses it.
 */
using UnityEngine;
using IxsaRa.Behavior;

public class FilterNode : FlowNode
{

    [SerializeField]
    private Vector3 filterParameter = new Vector3();

    public override void UpdateValue()
    {
        FilterIncomingParamater();
        base.UpdateValue();
    }

    private void FilterIncomingParamater()
    {
        // For example, incoming 0.8 minus filter 0.3 gives 0.5, while 0.2 minus 0.3 clamps to 0.
        float x = Mathf.Max(0,incomingParameter.x - filterParameter.x);
        float y = Mathf.Max(0, incomingParameter.y - filterParameter.y);
        float z = Mathf.Max(0, incomingParameter.z - filterParameter.z);
        incomingParameter = new Vector3(x,y,z);
    }

}
