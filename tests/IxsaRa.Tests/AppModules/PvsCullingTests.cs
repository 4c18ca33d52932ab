using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using IxsaRa.Core;
using IxsaRa.GLoD;
using IxsaRa.PVS;
using IxsaRa.Tests.AppStart;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class PvsCullingTests
    {
        /// <summary>The hall's visibility data: one cell around the hall whose tree shows Pipe_1 (id 1) west of x = 0 and Tank_1 (id 2) east of it;
        /// the runtime maps the tree's ids to the scene's by fixture name.</summary>
        static void ServePvs(AppStartHost host)
        {
            var tree = new KDTree(new Vector3(-10, -5, -10), new Vector3(10, 5, 10));
            tree.Construct(10f);
            foreach (var leaf in tree.GetAllLeafNodes()) leaf.objectIDs = new List<ushort> { (ushort)(leaf.Center().x < 0 ? 1 : 2) };
            new KDTreeCollapser().Collapse(tree);
            var compact = new CKDTree(tree);
            compact.fixtureIdDict[1] = "Pipe_1";
            compact.fixtureIdDict[2] = "Tank_1";
            File.WriteAllBytes(Path.Combine(host.Dir, "data", "content", "hall", "tree-5a7e.bin"), KDTreeSerializer.SerializeC(compact));
            File.WriteAllText(Path.Combine(host.Dir, "data", "scenes", AppStartHost.HallId, "pvs.json"), "{\"prefixes\":[\"*\"],\"eventName\":\"outside\",\"pvsCells\":[{\"pvsCFileUrl\":\""
                + host.Backend.BaseUrl + "/content/hall/tree-5a7e.bin\",\"prefixes\":[\"*\"],\"bbxMin\":{\"x\":-10,\"y\":-5,\"z\":-10},\"bbxMax\":{\"x\":10,\"y\":5,\"z\":10},\"name\":\"hall\"}]}");
        }

        [Fact]
        public void ModelsAreHiddenAndShownAsTheCameraMovesThroughTheCellsTree()
        {
            using var host = new AppStartHost(glod: true, editHall: hall => hall["pvsSettings"] = new JsonObject { ["pvsUrl"] = "pvs.json" });
            ServePvs(host);
            host.Build();
            Assert.True(host.Until(host.InLobby));
            var glod = GLoDLoaderManager.instance;
            Transform platform = UserManager.instance.GetLocalUser().GetviewingSetupPlatformGO().transform;
            platform.localPosition = new Vector3(-5, 0, -8);
            SceneSessionTests.RunGLoDWhenRefused(); // the licence stand-in refuses GLoD; it is run as Initialize does once granted
            host.StartSessionInHall();
            PVSRuntime pvs = glod.pvsRuntime;
            Assert.True(host.Until(() => host.SceneLoaded() && pvs.running));
            GLoDObject pipe = glod.glodRuntime.GetGLoDObjects().Single(o => o.name == "Pipe_1"), tank = glod.glodRuntime.GetGLoDObjects().Single(o => o.name == "Tank_1");
            Assert.True(File.Exists(Path.Combine(pvs.diskCachePath, "2Fcontent2Fhall2Ftree.md5"))); // the tree is cached under its md5

            host.Until(() => false, 1);
            Assert.True(pipe.wantsToBeTraversed);
            Assert.False(tank.wantsToBeTraversed);
            platform.localPosition = new Vector3(5, 0, -8);
            host.Until(() => false, 1);
            Assert.False(pipe.wantsToBeTraversed);
            Assert.True(tank.wantsToBeTraversed);

            Assert.True(pvs.AddObjectToWhiteList((ushort)pipe.objectId));
            Assert.False(pvs.AddObjectToWhiteList(999)); // not a model of the scene
            Assert.True(pvs.AddObjectToBlackList((ushort)tank.objectId));
            host.Until(() => false, 1);
            Assert.True(pipe.wantsToBeTraversed);
            Assert.False(tank.wantsToBeTraversed);
            Assert.True(pvs.RemoveObjectFromWhiteList((ushort)pipe.objectId)); // back to what the node shows
            Assert.False(pipe.wantsToBeTraversed);

            platform.localPosition = new Vector3(0, 0, -30); // outside every cell: all models of the config, less the black list
            host.Until(() => false, 1);
            Assert.True(pipe.wantsToBeTraversed);
            Assert.False(tank.wantsToBeTraversed);
            Assert.StartsWith("PVSRuntime: 1 on | 1 off | total: 2", pvs.DumpStats());
        }
    }
}
