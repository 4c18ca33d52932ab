/*
 * Builds a KD tree over a 4x2x2 box and gives each leaf one visible object, depending on which
 * side of x = 2 its centre lies. It then collapses the tree to two leaves, round-trips it through
 * the compact binary form, and checks position lookups on the loaded tree.
 */
using System.Collections.Generic;
using System.Linq;
using IxsaRa.PVS;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class PvsKdTreeTests
    {
        [Fact]
        public void CompactTreeSurvivesTheBinaryFileAndFindsTheCellOfAPosition()
        {
            var tree = new KDTree(Vector3.zero, new Vector3(4, 2, 2));
            tree.Construct(2.5f);
            var leaves = tree.GetAllLeafNodes();
            // Leaves whose centre x is below 2 see object 1 and the rest see object 2, so after
            // collapsing only the two halves split at x = 2 remain.
            for (int i = 0; i < leaves.Count; i++) leaves[i].objectIDs = new List<ushort> { (ushort)(leaves[i].Center().x < 2 ? 1 : 2) };
            new KDTreeCollapser().Collapse(tree); // neighbours with the same visible set merge
            Assert.Equal(2, tree.GetAllLeafNodes().Count);

            var file = KDTreeSerializer.SerializeC(new CKDTree(tree));
            var loaded = KDTreeSerializer.DeserializeC(file);

            Assert.Equal(new ushort[] { 1 }, loaded.SearchNode(new Vector3(1.99f, 1, 1)).objectIDs);
            Assert.Equal(new ushort[] { 2 }, loaded.SearchNode(new Vector3(2f, 1, 1)).objectIDs); // the median goes right
            Assert.Null(loaded.SearchNode(new Vector3(4f, 1, 1))); // upper bound is outside
            // Comparing with the in-memory tree at an interior point checks that the loaded tree
            // answers as the original does.
            Assert.Equal(tree.SearchNode(new Vector3(3, 0.5f, 0.5f)).objectIDs, loaded.SearchNode(new Vector3(3, 0.5f, 0.5f)).objectIDs);
        }
    }
}
