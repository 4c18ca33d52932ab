/*
 * Models an edge between two FlowNodes that carries fluid during one network step. Awake registers
 * the connection with both nodes and sets its capacity to its area. During a step each node's
 * Distribute calls AddInput, which records the amount pushed from that side and hands it straight
 * to the opposite node's AddValue. After the nodes update, UpdateFlow reports the net amount and
 * mixed parameter and clears both inputs for the next step. The direction field decides, through
 * GetConnectedNode, which side may push.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
namespace IxsaRa.Behavior
{
    /// <summary>
    /// Flow connections are the edges of the flow graph.
    /// </summary>
    public class FlowConnection : MonoBehaviour
    {
        [SerializeField]
        private FlowNode leftNode;
        [SerializeField]
        private FlowNode rightNode;

        /// <summary>
        /// Replaced on each AddInput call from that side and reset by UpdateFlow.
        /// </summary>
        private Fluid leftInput = new Fluid();
        private Fluid rightInput = new Fluid();

        /// <summary>
        /// No method here changes it, so GetLength returns 1.
        /// </summary>
        private float length = 1;
        /// <summary>
        /// Stays float.MaxValue only until Awake sets it to area.
        /// </summary>
        private float capacity = float.MaxValue;
        [SerializeField]
        private float area = 1;
        [SerializeField]
        private flowDirection direction = flowDirection.undirected;

        public UnityEvent<float> amountChanged = new UnityEvent<float>();
        public UnityEvent<Vector3> parameterChanged = new UnityEvent<Vector3>();

        public enum flowDirection { leftToRight, rightToLeft, undirected }

        void Awake()
        {
            if (leftNode != null)
            {
                leftNode.SetConnection(this);
            }
            if (rightNode != null)
            {
                rightNode.SetConnection(this);
            }

            SetCapacity(area);
        }

        public FlowNode GetLeftNode()
        {
            return leftNode;
        }

        public FlowNode GetRightNode()
        {
            return rightNode;
        }

        public void SetLeftNode(FlowNode node)
        {
            this.leftNode = node;
        }

        public void SetRightNode(FlowNode node)
        {
            this.rightNode = node;
        }

        public float GetLength()
        {
            return length;
        }

        public float GetCapacity()
        {
            return capacity;
        }

        /// <summary>
        /// This method is used to limit the maximal capacity that can flow throw this connection.
        /// </summary>
        /// <param name="c"></param>
        public void SetCapacity(float c)
        {
            this.capacity = c;
        }

        public void SetRelativeCapacity(float c)
        {
            // Clamps to 0..1 before scaling: with area 2, an input of 1.5 gives 2 and -0.2 gives
            // 0.
            c = Mathf.Clamp01(c);
            this.capacity = (area * c);
        }

        /// <summary>
        /// Returns null if node is not an end or the direction forbids pushing from it; with
        /// leftToRight, leftNode gets rightNode and rightNode gets null.
        /// </summary>
        public FlowNode GetConnectedNode(FlowNode node)
        {
            if (node != leftNode && node != rightNode)
            {
                return null;
            }

            if (node == leftNode && (direction == flowDirection.leftToRight || direction == flowDirection.undirected))
            {
                return rightNode;
            }

            if (node == rightNode && (direction == flowDirection.rightToLeft || direction == flowDirection.undirected))
            {
                return leftNode;
            }

            return null;
        }

        public void AddInput(Fluid input, FlowNode node)
        {
            if (node != leftNode && node != rightNode)
            {
                return;
            }

            // The amount reaches the other node at once, before any node runs UpdateValue.
            if (node == leftNode)
            {
                leftInput = input;
                rightNode.AddValue(input);
            }
            if (node == rightNode)
            {
                rightInput = input;

                leftNode.AddValue(input);
            }

        }

        public void UpdateFlow()
        {

            // Positive means net flow from left to right in this step; amounts already include the
            // step's deltaTime.
            float totalChange = leftInput.amount - rightInput.amount;

            amountChanged.Invoke(totalChange);

            // Skipped when both amounts sum to zero, avoiding a division by zero, so
            // parameterChanged fires only on steps with flow.
            if (leftInput.amount + rightInput.amount != 0)
            {
                Vector3 newParameter = (leftInput.parameter * leftInput.amount + rightInput.parameter * rightInput.amount) / (rightInput.amount + leftInput.amount);
                parameterChanged.Invoke(newParameter);
            }

            leftInput = new Fluid();
            rightInput = new Fluid();
        }
    }

    /// <summary>
    /// Amount plus a vector property that is mixed by amount-weighted averaging wherever fluids
    /// meet.
    /// </summary>
    [Serializable]
    public class Fluid
    {
        public float amount;
        public Vector3 parameter;
    }
}
