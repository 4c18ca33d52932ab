/*
 * Pushes fluid through every connection, sizing each share from the level difference, a fixed pump
 * power and the connection's capacity. All shares are then scaled down together when their sum
 * exceeds the node's amount.
 */
using UnityEngine;
using IxsaRa.Behavior;

public class PumpNode : FlowNode
{
    [SerializeField]
    private float pumpPower;
        
    public override void Distribute()
    {
        float maxForTotal = 0f;

        float[] maxAmounts = new float[connections.Count];
        for (int j = 0; j < connections.Count; j++)
        {
            FlowNode connectedNode = connections[j].GetConnectedNode(this);
            if(connectedNode != null && connectedNode.GetValue() < amount + pumpPower)
            {
                // For example, amount 4, neighbour 2, power 1 gives (4−2)×0.5+1 = 2, unless the
                // capacity is lower.
                maxAmounts[j] = Mathf.Min(connections[j].GetCapacity(), (Mathf.Max(0,amount - connectedNode.GetValue()) * 0.5f) + pumpPower);
            } else
            {
                maxAmounts[j] = 0;
            }
        }

        for (int j = 0; j < maxAmounts.Length; j++)
        {
            maxForTotal += maxAmounts[j];
        }
        if (maxForTotal <= 0f)
        {
            return;
        }
        float t = Time.deltaTime;
        // With shares summing to 8 and an amount of 4, every share is halved.
        float multiplyer = Mathf.Min(1, amount / (maxForTotal));

        for (int i = 0; i < connections.Count; i++)
        {
            Fluid fluid = new Fluid();
            float numForI = t * maxAmounts[i] * multiplyer;
            fluid.amount = numForI;
            fluid.parameter = parameter;
            connections[i].AddInput(fluid, this);
        }
        outgoingAmount = t * maxForTotal * multiplyer;
    }
}
