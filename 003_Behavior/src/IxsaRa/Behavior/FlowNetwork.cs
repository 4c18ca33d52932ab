/*
 * Runs a fixed-step fluid simulation over a graph of FlowNodes and FlowConnections. Awake can fill
 * both lists from child components. While simulationActive, FixedUpdate runs three phases: every
 * node pushes fluid into its connections, every node applies what it received and sent, and each
 * connection reports and clears its step. Connections register with their nodes on their own, so
 * these lists only decide which objects this network steps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Behavior
{
    public class FlowNetwork : MonoBehaviour
    {
        /// <summary>
        /// Nothing is simulated while false; SetNetworkSimulationActive changes it at runtime.
        /// </summary>
        [SerializeField]
        private bool simulationActive;
        [SerializeField]
        private bool autoSetupGraph = true;
        [SerializeField]
        private List<FlowNode> flowNodes = new List<FlowNode>();
        [SerializeField]
        private List<FlowConnection> connections = new List<FlowConnection>();

        void Awake()
        {
            // Child components are merged into whatever the inspector lists already hold, skipping
            // duplicates.
            if (autoSetupGraph)
            {
                GetNodesInChildren();
                GetConnectionsInChildren();
            }
        }

        void FixedUpdate()
        {
            // The order matters: every node must distribute before any UpdateValue changes
            // amounts, and connections clear their inputs only after nodes have used them.
            if (simulationActive)
            {
                UpdateNodes();
                UpdateConnections();
            }
        }

        public void SetNetworkSimulationActive(bool active)
        {
            simulationActive = active;
        }

        /// <summary>
        /// With clearOldNodes false the new nodes are appended; nodes already present, including
        /// repeats inside newNodes, are added once.
        /// </summary>
        public void SetNodesInGraph(List<FlowNode> newNodes, bool clearOldNodes = true)
        {
            if (clearOldNodes)
            {
                flowNodes.Clear();
            }

            foreach (FlowNode n in newNodes)
            {
                if (!flowNodes.Contains(n))
                {
                    flowNodes.Add(n);
                }
            }
        }

        /// <summary>
        /// Same rules as SetNodesInGraph, for connections.
        /// </summary>
        public void SetConnectionsInGraph(List<FlowConnection> newConnections, bool clearOldConnections = true)
        {
            if (clearOldConnections)
            {
                connections.Clear();
            }

            foreach (FlowConnection c in newConnections)
            {
                if (!connections.Contains(c))
                {
                    connections.Add(c);
                }
            }
        }

        private void GetNodesInChildren()
        {

            FlowNode[] children = GetComponentsInChildren<FlowNode>();
            foreach (FlowNode n in children)
            {
                if (!flowNodes.Contains(n))
                {
                    flowNodes.Add(n);
                }
            }
        }

        private void GetConnectionsInChildren()
        {
            FlowConnection[] children = GetComponentsInChildren<FlowConnection>();
            foreach (FlowConnection c in children)
            {
                if (!connections.Contains(c))
                {
                    connections.Add(c);
                }
            }
        }

        private void ResetNodeDistance()
        {
            foreach (FlowNode n in flowNodes)
            {
                n.SetDistance(float.MaxValue);
            }
        }

        /// <summary>
        /// Because all nodes distribute first, each Distribute compares against amounts from the
        /// start of the step; inside FixedUpdate the Time.deltaTime they read is the fixed step.
        /// </summary>
        private void UpdateNodes()
        {
            foreach (FlowNode n in flowNodes)
            {
                n.Distribute();
            }
            foreach (FlowNode n in flowNodes)
            {
                n.UpdateValue();
            }
        }

        /// <summary>
        /// Returns the network's own list, so changes made by the caller affect the simulation.
        /// </summary>
        public List<FlowNode> GetFlowNodes()
        {
            return flowNodes;
        }

        private void UpdateConnections()
        {
            foreach (FlowConnection c in connections)
            {
                c.UpdateFlow();
            }
        }

        private void CalcDistanceFromNode(FlowNode node)
        {

            node.SetDistance(0);

            List<FlowNode> open = new List<FlowNode>();
            open.Add(node);
            while (open.Count > 0)
            {
                FlowNode n = open[0];
                Debug.Log("Update node " + n.gameObject.name);
                List<FlowConnection> conn = n.GetFlowConnections();
                foreach (FlowConnection c in conn)
                {
                    FlowNode otr = c.GetConnectedNode(n);
                    float newDistance = n.GetDistance() + c.GetLength();
                    if (otr.GetDistance() > newDistance)
                    {
                        otr.SetDistance(newDistance);
                        open.Add(otr);
                    }
                }

                open.Remove(n);
            }
        }
    }
}
