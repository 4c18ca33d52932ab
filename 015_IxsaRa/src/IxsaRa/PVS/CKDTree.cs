/*
 * A serializable compact copy of a KDTree. It keeps the overall bounds, a split axis for each
 * inner node and object-ID lists at the leaves. Node boxes are not stored: they are rebuilt while
 * descending by cutting the parent box at its midpoint along the split axis, so they match the
 * source cells only where the source split at midpoints. SearchNode finds the leaf holding a
 * point, and GetLeafNodes lists every leaf. Both return newly built KDTree.Node objects that share
 * the stored ID lists.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.ComponentTools;


namespace IxsaRa.PVS
{
    [System.Serializable]
    public class CKDTree
    {
        [System.Serializable]
        public class CNode
        {
            public CNode left;
            public CNode right;

            public int splitAxis; // 0: x-Axis | 1: y-Axis | 2: z-Axis | 3: no axis (leaf)

            public CNode(int sA)
            {
                left = null;
                right = null;

                splitAxis = sA;
            }
        }

        [System.Serializable]
        public class CLeafNode : CNode
        {
            public List<ushort> objectIDs;

            public CLeafNode(int sA) : base(sA)
            {
                objectIDs = new List<ushort>();
            }
        }


        public CVector3 min;
        public CVector3 max;

        public CNode root;


        public Dictionary<ushort, string> fixtureIdDict = new Dictionary<ushort, string>();
        public string dateOfConstruction = "";


        public CKDTree(KDTree tree)
        {
            // Local time as text when the copy is made.
            dateOfConstruction = System.DateTime.Now.ToString();
            // On invalid input the error is logged and root stays null, so a checked SearchNode
            // then returns null.
            if (tree == null || tree.root == null)
            {
                Debug.LogError("ERROR: public CKDTree(KDTree tree) input tree is not valid for construction");
                return;
            }
            min = new CVector3(tree.root.min.x, tree.root.min.y, tree.root.min.z);
            max = new CVector3(tree.root.max.x, tree.root.max.y, tree.root.max.z);


            // A source tree that is a single leaf becomes one CLeafNode marked with axis 3.
            if (tree.root.left == null && tree.root.right == null)
            {
                root = new CLeafNode(3);
                (root as CLeafNode).objectIDs = tree.root.objectIDs;
            }
            else
            {
                root = new CNode(tree.root.splitAxis);
                ConstructRecursive(root, tree.root);
            }
        }

        /// <summary>
        /// Needs node to be a CLeafNode whenever other is a leaf, which the child-type choices
        /// below guarantee. It also needs every inner source node to have both children, because
        /// both are read.
        /// </summary>
        void ConstructRecursive(CNode node, KDTree.Node other)
        {
            // means other is a leaf node
            if (other.left == null && other.right == null)
            {
                node.splitAxis = 3;
                (node as CLeafNode).objectIDs = other.objectIDs;
                return;
            }
            if ((other.left.left == null) && (other.left.right == null))
            {
                // The leaf first takes the source's splitAxis, and the recursive call then
                // overwrites it with 3.
                node.left = new CLeafNode(other.left.splitAxis);
            }
            else
            {
                node.left = new CNode(other.left.splitAxis);
            }


            if ((other.right.left == null) && (other.right.right == null))
            {
                node.right = new CLeafNode(other.right.splitAxis);
            }
            else
            {
                node.right = new CNode(other.right.splitAxis);
            }


            ConstructRecursive(node.left, other.left);
            ConstructRecursive(node.right, other.right);
        }

        public bool Contains(Vector3 position)
        {
            // The box is half-open: a point with x equal to max.x is outside, and one with x equal
            // to min.x is inside.
            return (position.x >= min.x && position.y >= min.y && position.z >= min.z && position.x < max.x && position.y < max.y && position.z < max.z);
        }

        /// <summary>
        /// If performRootCheck is false, the null-root and bounds checks are skipped, so the caller
        /// must ensure both.
        /// </summary>
        public KDTree.Node SearchNode(Vector3 position, bool performRootCheck = true)
        {
            if (performRootCheck)
            {
                if (root == null)
                {
                    return null;
                }

                if (!Contains(position))
                {
                    return null;
                }
            }
            // Vector3 is a struct, so each recursion level narrows its own copies of the bounds.
            return SearchNodeRecursive(root, position, new Vector3(min.x, min.y, min.z), new Vector3(max.x, max.y, max.z));
        }

        KDTree.Node SearchNodeRecursive(CNode node, Vector3 position, Vector3 currentMin, Vector3 currentMax)
        {
            if (node.left == null && node.right == null)
            { // found leaf node
                KDTree.Node leaf = new KDTree.Node(currentMin, currentMax);
                leaf.objectIDs = (node as CLeafNode).objectIDs;
                return leaf;
            }

            // If the x range is 0 to 10, the median is 5. A point at x = 5 is not below it, so it
            // goes right, into the range 5 to 10.
            float currentMedian = (currentMin[node.splitAxis] + currentMax[node.splitAxis]) * 0.5f;

            if (position[node.splitAxis] < currentMedian)
            {
                currentMax[node.splitAxis] = currentMedian;
                return SearchNodeRecursive(node.left, position, currentMin, currentMax);
            }
            else
            {
                currentMin[node.splitAxis] = currentMedian;
                return SearchNodeRecursive(node.right, position, currentMin, currentMax);
            }
        }

        public List<KDTree.Node> GetLeafNodes()
        {
            List<KDTree.Node> result = new List<KDTree.Node>();
            AddLeafRec(root, new Vector3(min.x, min.y, min.z), new Vector3(max.x, max.y, max.z), ref result);
            return result;
        }

        private void AddLeafRec(CNode node, Vector3 currentMin, Vector3 currentMax, ref List<KDTree.Node> result)
        {
            if (node.left == null && node.right == null)
            { // found leaf node
                KDTree.Node leaf = new KDTree.Node(currentMin, currentMax);
                // The leaf's ID list is the same list object as in the stored tree, not a copy.
                leaf.objectIDs = (node as CLeafNode).objectIDs;
                result.Add(leaf);
                return;
            }

            float currentMedian = (currentMin[node.splitAxis] + currentMax[node.splitAxis]) * 0.5f;

            // recursion in left child
            Vector3 newMin = new Vector3(currentMin.x, currentMin.y, currentMin.z);
            Vector3 newMax = new Vector3(currentMax.x, currentMax.y, currentMax.z);
            // The left child keeps the lower half. The right child below keeps the upper half, so
            // leaves are listed depth-first, left before right.
            newMax[node.splitAxis] = currentMedian;


            // left child processing
            AddLeafRec(node.left, newMin, newMax, ref result);


            // recursion in right child
            newMin = new Vector3(currentMin.x, currentMin.y, currentMin.z);
            newMax = new Vector3(currentMax.x, currentMax.y, currentMax.z);
            newMin[node.splitAxis] = currentMedian;


            // right child processing
            AddLeafRec(node.right, newMin, newMax, ref result);
        }
    }
}
