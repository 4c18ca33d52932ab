using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.PVS
{
    public class KDTreeCollapser
    {
        public void Collapse(KDTree tree){
            MergeAndCollapse(tree.root);
        }

        public void MergeAndCollapse(KDTree.Node node)
        {
            if (node == null || node.left == null || node.right == null)
            {
                return;
            }

            // Recursive merging on child nodes, essentially doing DFS and deconstructing the KD-Tree  from the bottom of the tree.
            MergeAndCollapse(node.left);
            MergeAndCollapse(node.right);

            //Two adjacent leaves with the same contents can be merged without affecting the culling, so collapse

            if (node.left.left == null && node.left.right  == null && node.right.left == null && node.right.right  == null && ListsAreEqual(node.left.objectIDs, node.right.objectIDs))
            {
                node.objectIDs = node.left.objectIDs;
                node.left = null;
                node.right = null;
            }
        }

        private bool ListsAreEqual(List<ushort> list1, List<ushort> list2)
        {
            if (list1.Count != list2.Count)
            {
                return false;
            }

            // Sort the lists before comparing them to ensure order invariance.
            list1.Sort();
            list2.Sort();

            for (int i = 0; i < list1.Count; i++)
            {
                if (list1[i] != list2[i])
                {
                    return false;
                }
            }

            return true;
        }

        private KDTree CloneTree(KDTree tree)
        {
            KDTree.Node clonedRoot = CloneNode(tree.root);
            return new KDTree(clonedRoot.min, clonedRoot.max)
            {
                root = clonedRoot
            };
        }

        private KDTree.Node CloneNode(KDTree.Node original)
        {
            if (original == null)
                return null;

            Debug.Log(original.min);
            Debug.Log(original.max);

            KDTree.Node clonedNode = new KDTree.Node(original.min, original.max)
            {
                objectIDs = new List<ushort>(original.objectIDs),
                left = CloneNode(original.left),
                right = CloneNode(original.right)
            };

            return clonedNode;
        }
    }
}
