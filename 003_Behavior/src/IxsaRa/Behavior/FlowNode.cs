/*
 * Holds an amount of fluid and an amount-weighted vector parameter, and trades fluid with
 * neighbors through FlowConnections in two phases driven by FlowNetwork. Distribute works out how
 * much to push to each lower neighbor, hands it to the connections, which pass it to the
 * neighbors' AddValue, and records the total as outgoing. UpdateValue then folds in the incoming
 * fluid, subtracts the outgoing and fires the change events. The incoming and outgoing fields hold
 * only one step, so both phases must run for all nodes in that order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Behavior
{
    public class FlowNode : MonoBehaviour
    {
        /// <summary>
        /// incomingAmount and outgoingAmount collect one step's transfers and are cleared by
        /// UpdateValue.
        /// </summary>
        protected float amount;
        protected float incomingAmount;
        protected float outgoingAmount;

        [SerializeField]
        protected float startValue;

        protected List<FlowConnection> connections = new List<FlowConnection>();
        private float distance = float.MaxValue;
        protected Vector3 parameter = Vector3.zero;
        protected Vector3 incomingParameter = Vector3.zero;

        [SerializeField]
        protected Vector3 startParameter = Vector3.zero;

        public UnityEvent<float> amountChanged = new UnityEvent<float>();
        public UnityEvent<Vector3> parameterChanged = new UnityEvent<Vector3>();

        void Start()
        {
            SetValue(startValue);
            parameter = startParameter;
        }

        public float GetDistance()
        {
            return distance;
        }

        /// <summary>
        /// Example: 2 units at (1,0,0) and then 2 at (0,0,0) give (0.5,0,0); a zero-amount fluid
        /// leaves the parameter unchanged.
        /// </summary>
        public void AddValue(Fluid volume)
        {
            if (volume.amount + incomingAmount > 0)
            {
                incomingParameter = (volume.parameter * volume.amount + incomingParameter * incomingAmount) / (incomingAmount + volume.amount);
            }
            incomingAmount += volume.amount;
        }

        /// <summary>
        /// Level that neighbors compare against in Distribute; StorageNode reports something else,
        /// while GetRawValue always returns amount.
        /// </summary>
        public virtual float GetValue()
        {
            return amount;
        }

        public float GetRawValue()
        {
            return amount;
        }

        /*
         * This method is used to set the value of this node.
         * It is designed to use otside of the update and distribute methods.
         * 
         */
        public virtual void SetValue(float v)
        {
            amount = v;
        }

        /// <summary>
        /// Not virtual, so it writes amount with no side effect in any subclass.
        /// </summary>
        public void SetRawValue(float v)
        {
            amount = v;
        }

        /// <summary>
        /// The parameter is mixed before the outgoing amount is subtracted. Example: amount 4 at
        /// (0,0,0), incoming 4 at (1,0,0) and outgoing 2 give (0.5,0,0) and amount 6.
        /// </summary>
        public virtual void UpdateValue()
        {
            if (amount + incomingAmount > 0) {
                Vector3 newParameter = (parameter* amount + incomingParameter * incomingAmount) / (amount + incomingAmount);
                parameter = newParameter;
            }
            amount += incomingAmount;

            amount -= outgoingAmount;


            incomingParameter = Vector3.zero;
            incomingAmount = 0;
            outgoingAmount = 0;

            amountChanged.Invoke(amount);
            parameterChanged.Invoke(parameter);
        }

        public virtual void Distribute()
        {

            float capSum = 0;

            float[] capacities = new float[connections.Count];
            // A connection counts only if its far node accepts flow from here and reports a lower
            // value. The capacity is the smaller of the connection capacity and half the
            // difference, the share that would even out both levels; amount 10, neighbor 4 and
            // capacity 2 give 2.
            for (int i = 0; i < connections.Count; i++)
            {
                FlowNode n = connections[i].GetConnectedNode(this);
                if (n != null && n.GetValue() < amount)
                {
                    capacities[i] = Mathf.Min(connections[i].GetCapacity(), (amount - n.GetValue()) * 0.5f);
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
            // With no lower neighbor nothing is sent, and outgoingAmount stays 0 from the last
            // UpdateValue.
            if (capSum <= 0)
            {
                return;
            }
            float deltaTime = Time.deltaTime;
            // Scales sends down when amount is below capSum: amount 3 with capacities 2 and 4
            // gives power 0.5 and, at a 0.02 s step, sends 0.02 and 0.04.
            float power = Mathf.Min(1, amount / capSum);

            for (int i = 0; i < connections.Count; i++)
            {
                // Every connection gets a fluid, even one of zero amount, which overwrites that
                // connection's input from this side for the step.
                Fluid fluid = new Fluid();
                float currentAmount = deltaTime * capacities[i] * power;
                fluid.amount = currentAmount;
                fluid.parameter = this.parameter;
                connections[i].AddInput(fluid, this);
            }

            outgoingAmount = deltaTime * capSum * power; ;
        }

        public void SetDistance(float newDistance)
        {
            distance = newDistance;
        }

        public void SetConnection(FlowConnection newConnection)
        {
            if (!connections.Contains(newConnection))
            {
                connections.Add(newConnection);
            }
        }

        public List<FlowConnection> GetFlowConnections()
        {
            return connections;
        }

        /// <summary>
        /// Ignores direction and keeps repeats, so two connections to one node list it twice.
        /// </summary>
        public List<FlowNode> GetConnectedNodes()
        {
            List<FlowNode> connectedNodes = new List<FlowNode>();
            foreach (FlowConnection c in connections)
            {
                FlowNode l = c.GetLeftNode();
                FlowNode r = c.GetRightNode();
                if (l != null && l != this)
                {
                    connectedNodes.Add(l);
                }
                if (r != null && r != this)
                {
                    connectedNodes.Add(r);
                }
            }

            return connectedNodes;
        }
    }
}
