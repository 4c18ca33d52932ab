/*
 * A FlowNode that works as a tank with an optional fill limit and a capped outflow level. To
 * neighbors it reports 0 while below limit and float.MaxValue once full, so they push into it
 * until it is full and then stop. When it pushes, it behaves as if its level were at most
 * sourceValue. UpdateValue only moves amounts and reports the fill ratio; it neither mixes
 * parameters nor fires amountChanged or parameterChanged.
 */
using UnityEngine;
using UnityEngine.Events;
namespace IxsaRa.Behavior
{
    public class StorageNode : FlowNode
    {
        /// <summary>
        /// With the default float.MaxValue the node never reports full, and the reported ratio
        /// stays near 0.
        /// </summary>
        [SerializeField]
        private float limit = float.MaxValue;
        [SerializeField]
        protected float sourceValue = 100;


        public UnityEvent<float> relativeAmountChanged = new UnityEvent<float>();

        public override float GetValue()
        {
            // A neighbor pushes only when its own amount is above this value, so any neighbor
            // holding fluid sends some until this node reaches limit.
            if (amount >= limit)
            {
                return float.MaxValue;
            }

            return 0;

        }

        /// <summary>
        /// This methode return the feel value in the storage, without check vor the limit.
        /// </summary>
        /// <returns></returns>
        public float GetStorageValue()
        {
            return amount;
        }

        public float GetStorageLimit()
        {
            return limit;
        }
        public override void SetValue(float newValue)
        {
            amount = newValue;
            // Start's SetValue(startValue) also fires this event once.
            relativeAmountChanged.Invoke(amount / limit);
        }

        public override void UpdateValue()
        {

            amount += incomingAmount;
            amount -= outgoingAmount;

            incomingAmount = 0;
            outgoingAmount = 0;

            relativeAmountChanged.Invoke(amount / limit);
        }

        public override void Distribute()
        {

            float capSum = 0;

            float[] capacities = new float[connections.Count];
            for (int i = 0; i < connections.Count; i++)
            {
                FlowNode n = connections[i].GetConnectedNode(this);
                // Example: amount 500, sourceValue 100 and neighbor value 40 give min(connection
                // capacity, 30); power still uses the full amount.
                if (n != null && n.GetValue() < Mathf.Min(amount, sourceValue))
                {
                    capacities[i] = Mathf.Min(connections[i].GetCapacity(), (Mathf.Min(amount, sourceValue) - n.GetValue()) * 0.5f);
                }
                else
                {
                    capacities[i] = 0;
                }
            }

            for (int i = 0; i < capacities.Length; i++)
            {
                capSum += capacities[i];
            }
            if (capSum <= 0)
            {
                return;
            }
            float deltaTime = Time.deltaTime;
            float power = Mathf.Min(1, amount / capSum);

            for (int i = 0; i < connections.Count; i++)
            {
                Fluid fluid = new Fluid();
                float currentAmount = deltaTime * capacities[i] * power;
                fluid.amount = currentAmount;
                fluid.parameter = this.parameter;
                connections[i].AddInput(fluid, this);
            }

            outgoingAmount = deltaTime * capSum * power; ;
        }
    }
}
