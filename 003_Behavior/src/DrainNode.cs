/*
 * While active, the node acts as a sink: each update zeroes its amount and keeps only the incoming
 * parameter, and distribution passes each connection a newly constructed Fluid; when inactive,
 * both steps defer to the base node.
 */
using UnityEngine;
using IxsaRa.Behavior;

public class DrainNode : FlowNode {
    [SerializeField]
    private bool active = true;

    public override void UpdateValue()
    {
        if (active)
        {
            amount = 0;
            parameter = incomingParameter;
            // Cleared after copying so the next cycle starts empty.
            incomingParameter = Vector3.zero;
            incomingAmount = 0;
            outgoingAmount = 0;
            amountChanged.Invoke(amount);
            parameterChanged.Invoke(parameter);
        } else
        {
            base.UpdateValue();
        }
    }

    public override void Distribute()
    {
        if (active)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                connections[i].AddInput(new Fluid(), this);
            }
        }
        else
        {
            base.Distribute();
        }
    }
}
