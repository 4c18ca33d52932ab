/*
 * While active, each update resets the node to its start value and source parameter, clears the
 * incoming and outgoing totals, and notifies listeners; SetActive switches it to the base node's
 * behaviour.
 */
using UnityEngine;
using IxsaRa.Behavior;

public class SourceNode : FlowNode {
    [SerializeField] 
    private bool active = true;
    [SerializeField]
    protected Vector3 sourceParameter = Vector3.zero;

    public override void UpdateValue()
    {
        if (active)
        {
            amount = startValue;
            parameter = sourceParameter;
            incomingParameter = Vector3.zero;
            incomingAmount = 0;
            outgoingAmount = 0;
            amountChanged.Invoke(amount);
            parameterChanged.Invoke(parameter);
        }
        else
        {
            base.UpdateValue();
        }
    }

    public void SetActive(bool state)
    {
        active = state;
    }

    

}
