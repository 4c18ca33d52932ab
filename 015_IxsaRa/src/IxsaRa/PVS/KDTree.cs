/*
 * Builds and queries an axis-aligned subdivision of a box. Construct repeatedly halves the root
 * box at the midpoint of its longest side until each cell's diagonal is short enough. SearchNode
 * walks from the root to the leaf cell holding a point, and SplitNode halves one more leaf on
 * demand. Each Node fixes its split axis from its own size when it is created. Construction and
 * search use the same midpoint rule, so search lands in the half that construction built. Each
 * node has an object ID list that this code only creates empty, and GetAllLeafNodes collects the
 * leaf cells.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.ComponentTools;

/*
 * This implementation of a KD Tree is positionally irrelevant.
 * Construction of the Tree does not depend on the positional layout of the scene, but only the distribution of scene objects.
 */

namespace IxsaRa.PVS
{
    /// <summary>
    /// Marked serializable, as Node is, because the binary formatter used to save the tree rejects
    /// types without the attribute; every field below becomes part of the saved data.
    /// </summary>
    [Serializable]
    public class KDTree
    {
        [Serializable]
        public class Node
        {
            public CVector3 min; //Minimum corner of the node 
            public CVector3 max; //Maximum corner of the node
            public List<ushort> objectIDs; //List of objects that are both placed in the cell and inside the box defined by min and max
            public Node left; //Left node
            public Node right; //Right node
            /// <summary>
            /// Chosen once in the constructor from the box size (0 is x, 1 is y, 2 is z); Construct
            /// and SearchNode both branch on it, so it must not change once children exist.
            /// </summary>
            public int splitAxis; //Specifies in which direction we wish to split
            /// <summary>
            /// When false, Contains reports points outside the box instead; only the three-argument
            /// Vector3 constructor sets it, so children made by splitting keep true.
            /// </summary>
            public bool typeInside = true; //We can use this for creating two disjoint interior-bounding trees.

            public Node(Vector3 min, Vector3 max)
            {
                this.min = new CVector3(min);
                this.max = new CVector3(max);
                objectIDs = new List<ushort>();
                left = null;
                right = null;
                splitAxis = ComputeSplitAxis();
            }

            public Node(Vector3 min, Vector3 max, bool tIs)
            {
                this.min = new CVector3(min);
                this.max = new CVector3(max);
                objectIDs = new List<ushort>();
                left = null;
                right = null;
                splitAxis = ComputeSplitAxis();
                typeInside = tIs;
            }

            public Node(CVector3 min, CVector3 max)
            {
                this.min = min;
                this.max = max;
                objectIDs = new List<ushort>();
                left = null;
                right = null;
                splitAxis = ComputeSplitAxis();
            }

            /// <summary>
            /// Uses the box diagonal, not the longest side: a 10×10×10 cell has a diagonal of about
            /// 17.3, so with 5 it splits, and halving goes on until a cell's diagonal is at most 5.
            /// Construct needs a positive minimumExtent to stop.
            /// </summary>
            public bool WantsSplit(float minimumExtent)
            {
                return Scale().magnitude > minimumExtent;
            }

            public Vector3 Center()
            {
                return (min + max) * 0.5f;
            }

            public Vector3 Scale()
            {
                return (max - min);
            }

            public Vector3 Extent()
            {
                return (max - min) * 0.5f;
            }

            /// <summary>
            /// Ties fall to the later axis: a size of (4, 4, 2) fails the x test because x is not
            /// strictly greater than y and returns 1, and a cube returns 2.
            /// </summary>
            private int ComputeSplitAxis()
            {
                Vector3 scale = Scale();

                if (scale.x > scale.y && scale.x > scale.z)
                {
                    return 0;
                }
                else if (scale.y > scale.z)
                {
                    return 1;
                }
                else
                {
                    return 2;
                }
            }

            /// <summary>
            /// Comparisons are strict, so a point exactly on a face counts as neither inside nor
            /// outside in either mode.
            /// </summary>
            public bool Contains(Vector3 position)
            {
                if (typeInside)
                {
                    return position.x > min.x && position.y > min.y && position.z > min.z && position.x < max.x && position.y < max.y && position.z < max.z;
                }
                else
                {
                    return position.x < min.x || position.y < min.y || position.z < min.z || position.x > max.x || position.y > max.y || position.z > max.z;
                }
                    
            }

            public override string ToString()
            {
                return "(min: " + min + " max: " + max + ")";
            }

            /// <summary>
            /// The counter adds a separator only between items, so IDs 3 and 7 give "-&gt; (3, 7)"
            /// and an empty list gives "-&gt; ()".
            /// </summary>
            public string DumpToString() {
                string s = "(min: " + min + " max: " + max + ") -> (";
                int count = objectIDs.Count;
                int current = 0;

                foreach (int oid in objectIDs) {
                    current++;
                    s = s + oid;

                    if (current < count) {
                        s = s + ", ";
                    }
                }

                return s + ")";
            }
        }

        public Node root;

        public KDTree(Vector3 bbxmin, Vector3 bbxmax)
        {
            root = new Node(bbxmin, bbxmax);
        }

        public KDTree(CVector3 bbxmin, CVector3 bbxmax)
        {
            root = new Node(bbxmin, bbxmax);
        }

        public List<Node> GetAllLeafNodes()
        {
            List<Node> leafNodes = new List<Node>();
            GetAllLeafNodesRecursive(root, leafNodes);
            return leafNodes;
        }

        /// <summary>
        /// Depth-first with left before right, so leaves come out ordered from the min side to the
        /// max side of each split; a node is a leaf only when both children are null.
        /// </summary>
        private void GetAllLeafNodesRecursive(Node node, List<Node> leafNodes)
        {
            if (node == null)
            {
                return;
            }

            if (node.left == null && node.right == null)
            {
                leafNodes.Add(node);
            }
            else
            {
                GetAllLeafNodesRecursive(node.left, leafNodes);
                GetAllLeafNodesRecursive(node.right, leafNodes);
            }
        }

        public void Construct(float minimumExtend)
        {
            ConstructRecursive(root, minimumExtend);
        }

        /// <summary>
        /// The left child runs from min to the midpoint along splitAxis and the right from the
        /// midpoint to max, so together they cover the parent exactly. Each child picks its own
        /// axis from its new size. For example, a 10×4×4 box splits on x into two 5×4×4 boxes,
        /// which split on x again because 5 &gt; 4.
        /// </summary>
        private void ConstructRecursive(Node node, float minimumExtend)
        {
            // Check if the node needs to be split
            if (!node.WantsSplit(minimumExtend))
            {
                return;
            }

            // Split the node along the largest axis
            if (node.splitAxis == 0)
            {
                float mid = (node.min.x + node.max.x) / 2;
                node.left = new Node(node.min, new CVector3(mid, node.max.y, node.max.z));
                ConstructRecursive(node.left, minimumExtend);

                node.right = new Node(new CVector3(mid, node.min.y, node.min.z), node.max);
                ConstructRecursive(node.right, minimumExtend);
            }
            else if (node.splitAxis == 1)
            {
                float mid = (node.min.y + node.max.y) / 2;
                node.left = new Node(node.min, new CVector3(node.max.x, mid, node.max.z));
                ConstructRecursive(node.left, minimumExtend);

                node.right = new Node(new CVector3(node.min.x, mid, node.min.z), node.max);
                ConstructRecursive(node.right, minimumExtend);
            }
            else
            {
                float mid = (node.min.z + node.max.z) / 2;
                node.left = new Node(node.min, new CVector3(node.max.x, node.max.y, mid));
                ConstructRecursive(node.left, minimumExtend);

                node.right = new Node(new CVector3(node.min.x, node.min.y, mid), node.max);
                ConstructRecursive(node.right, minimumExtend);
            }
        }

        /// <summary>
        /// Splits one level, and not necessarily n itself: it finds the leaf containing n's center
        /// and halves that leaf with Construct's midpoint rule. It returns null when the center is
        /// not inside the root. The new children get empty ID lists, and the leaf keeps its own.
        /// </summary>
        public SplitResult SplitNode(Node n)
        {
            Node target = SearchNode(n.Center());
            if (target == null)
            {
                return null;
            }

            // Split the node along the largest axis
            if (target.splitAxis == 0)
            {
                float mid = (target.min.x + target.max.x) / 2;
                target.left = new Node(target.min, new CVector3(mid, target.max.y, target.max.z));
                target.right = new Node(new CVector3(mid, target.min.y, target.min.z), target.max);
            }
            else if (target.splitAxis == 1)
            {
                float mid = (target.min.y + target.max.y) / 2;
                target.left = new Node(target.min, new CVector3(target.max.x, mid, target.max.z));
                target.right = new Node(new CVector3(target.min.x, mid, target.min.z), target.max);
            }
            else
            {
                float mid = (target.min.z + target.max.z) / 2;
                target.left = new Node(target.min, new CVector3(target.max.x, target.max.y, mid));
                target.right = new Node(new CVector3(target.min.x, target.min.y, mid), target.max);
            }

            return new SplitResult(target.left, target.right);
        }

        /// <summary>
        /// The root test uses the root's typeInside mode and strict bounds, so points on the outer
        /// faces return null.
        /// </summary>
        public Node SearchNode(Vector3 position)
        {
            if (root == null)
            {
                return null;
            }

            if (!root.Contains(position))
            {
                return null;
            }

            CVector3 target = new CVector3(position.x, position.y, position.z);
            return SearchNodeRecursive(root, target);
        }

        /// <summary>
        /// A coordinate exactly on the midpoint goes right, matching the right child's box, which
        /// starts there. The descent relies on every node having two children or none, which
        /// Construct and SplitNode keep by always setting both.
        /// </summary>
        private Node SearchNodeRecursive(Node node, CVector3 position)
        {
            // If we reach a leaf node, meaning that there are no children, we are done
            if (node.left == null && node.right == null)
            {
                return node;
            }

            // Check in which direction we want to traverse
            if (node.splitAxis == 0)
            {
                if (position.x < (node.min.x + node.max.x) / 2)
                {
                    return SearchNodeRecursive(node.left, position);
                }
                else
                {
                    return SearchNodeRecursive(node.right, position);
                }
            }
            else if (node.splitAxis == 1)
            {
                if (position.y < (node.min.y + node.max.y) / 2)
                {
                    return SearchNodeRecursive(node.left, position);
                }
                else
                {
                    return SearchNodeRecursive(node.right, position);
                }
            }
            else
            {
                if (position.z < (node.min.z + node.max.z) / 2)
                {
                    return SearchNodeRecursive(node.left, position);
                }
                else
                {
                    return SearchNodeRecursive(node.right, position);
                }
            }
        }

        public class SplitResult
        {
            public Node left;
            public Node right;

            public SplitResult(Node l, Node r)
            {
                left = l;
                right = r;
            }
        }
    }
}
