using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Galdatec.RalbeTorNexus;
using IxsaRa.Backend;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.RalbeTorNexus
{
    [Collection("Engine")]
    public class RalbeTorNexusTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "ixsara-nexus-" + Guid.NewGuid().ToString("N"));
        readonly BackendServer backend;
        readonly Camera camera;
        readonly string authString;
        readonly List<string> errors = new List<string>();

        public RalbeTorNexusTests()
        {
            Player.Reset();
            Directory.CreateDirectory(Path.Combine(dir, "content", "nexus"));
            File.WriteAllText(Path.Combine(dir, "settings.json"),
                "{\"users\":[{\"email\":\"viewer@example.org\",\"password\":\"viewer-password\",\"username\":\"viewer\"}],\"contentDir\":\".\"}");
            // started and stopped off the player's main-thread context, which runs only inside Step
            backend = Task.Run(() => BackendServer.Start(0, Path.Combine(dir, "settings.json"))).Result;
            using (var http = new HttpClient())
            {
                var login = http.PostAsync(backend.BaseUrl + "/auth/login/", new StringContent(
                    "{\"email\":\"viewer@example.org\",\"password\":\"viewer-password\"}", Encoding.UTF8, "application/json")).Result;
                authString = "Token " + JObject.Parse(login.Content.ReadAsStringAsync().Result)["token"];
            }
            camera = new GameObject("Main Camera").AddComponent<Camera>();
            camera.transform.position = new Vector3(0, 0, -50);
            Application.logMessageReceived += OnLog;
        }

        void OnLog(string text, string stack, LogType type) { if (type == LogType.Error || type == LogType.Exception) errors.Add(text); }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            Player.Reset();
            Task.Run(backend.Dispose).Wait();
            Directory.Delete(dir, true);
        }

        /// <summary>Publishes the scene json and hall.nxs; maxCacheSizeByte 0 = the loader's own limit; more: further object configs; hall: further settings of the hall.</summary>
        string Publish(byte[] nxs, ulong maxCacheSizeByte = 0, string more = "", string hall = "")
        {
            File.WriteAllBytes(Path.Combine(dir, "content", "nexus", "hall.nxs"), nxs);
            File.WriteAllText(Path.Combine(dir, "content", "nexus", "scene.json"),
                "{\"nexusLoadBalancingConfig\":{\"maxRequests\":1,\"maxCacheSizeByte\":" + maxCacheSizeByte + "},"
                + "\"nexusObjectConfigs\":[{\"name\":\"Hall\",\"url\":\"" + backend.BaseUrl + "/content/nexus/hall.nxs\","
                + "\"scale\":{\"x\":1,\"y\":1,\"z\":1},\"error\":2.5,\"maxPending\":1" + hall + "}" + more + "]}");
            return backend.BaseUrl + "/content/nexus/scene.json";
        }

        RalbeTorNexusObjectLoader CreateLoader(string jsonUrl, string licenseID = "", string licenseKey = "")
        {
            var go = new GameObject("NexusLoader");
            go.SetActive(false);
            var loader = go.AddComponent<RalbeTorNexusObjectLoader>();
            loader.jsonUrl = jsonUrl;
            loader.cutUpdateCamera = camera;
            loader.jsonAuthString = authString;
            loader.dataAuthString = authString;
            loader.licenseID = licenseID;
            loader.licenseKey = licenseKey;
            go.SetActive(true);
            return loader;
        }

        /// <summary>The tests start behind the licence check (whose server always refuses): the loader is
        /// put in the state the check leaves on success, then Initialize goes on as after the check.</summary>
        RalbeTorNexusObject LoadBehindLicenceCheck(string jsonUrl)
        {
            var loader = CreateLoader(jsonUrl);
            typeof(RalbeTorNexusObjectLoader).GetField("licensed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(loader, true);
            loader.Initialize();
            Assert.True(Player.StepUntil(loader.allReady, 0.02f, 500, 2));
            return loader.GetNexusObjects().Single().GetComponent<RalbeTorNexusObject>();
        }

        static RalbeTorNexusObjectLoader Loader(RalbeTorNexusObject nxo) => UnityEngine.Object.FindObjectOfType<RalbeTorNexusObjectLoader>();
        static RalbeTorNexusObjectsTraverser Traverser(RalbeTorNexusObject nxo) => Loader(nxo).GetComponent<RalbeTorNexusObjectsTraverser>();
        static bool Loaded(RalbeTorNexusObject nxo, int node) => nxo.nexusMesh.status[node] == (byte)RalbeTorNexusMesh.NodeStatus.LOADED;
        static GameObject Patch(RalbeTorNexusObject nxo, int node) =>
            nxo.GetComponentsInChildren<RalbeTorNexusNodePatches>(true).Select(p => p.gameObject).FirstOrDefault(g => g.name.StartsWith("Node" + node));

        [Fact]
        public void LicenceServerRefusesAndNothingLoads()
        {
            var loader = CreateLoader(Publish(NexusFiles.Build(0.01f)), "licence-id", "licence-key");
            for (int i = 0; i < 30; i++) Player.Step(0.02f);

            Assert.False(loader.IsLicensed());
            Assert.Empty(loader.GetNexusObjects());
            Assert.False(loader.allReady());
            Assert.Contains("License check failed", errors);
        }

        [Fact]
        public void SceneLoadReadsConfigHeaderAndIndexOverHttp()
        {
            var nxo = LoadBehindLicenceCheck(Publish(NexusFiles.Build(0.01f)));

            Assert.Equal("Hall", nxo.gameObject.name);
            Assert.True(nxo.isReady());
            Assert.Equal(4u, nxo.nexusMesh.nodesCount);
            Assert.Equal(1u, nxo.nexusMesh.nroots);
            Assert.Equal(3u, nxo.nexusMesh.sink);
            Assert.Equal(new long[] { 512, 768, 1024, 1280 }, nxo.nexusMesh.noffsets);
            Assert.Equal(0.01f, nxo.nexusMesh.nerrors[1]);
            Assert.Equal(1, Traverser(nxo).GetCurrentNumNexusObjects());
            Assert.Equal("Standard", nxo.GetMaterial().shader.name);
        }

        [Fact]
        public void TraversalRefinesAsTheCameraApproachesAndBuildsPatchMeshes()
        {
            var nxo = LoadBehindLicenceCheck(Publish(NexusFiles.Build(0.01f)));
            var traverser = Traverser(nxo);

            // far away only the root is needed: its node data is fetched and becomes one mesh
            Assert.True(Player.StepUntil(() => Patch(nxo, 0) != null && Patch(nxo, 0).activeSelf, 0.02f, 500, 2));
            for (int i = 0; i < 10; i++) Player.Step(0.02f);
            Assert.False(Loaded(nxo, 1) || Loaded(nxo, 2));
            Assert.True(traverser.isRefined);
            Mesh root = Patch(nxo, 0).GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(4, root.vertexCount);
            Assert.Equal(1, root.subMeshCount);
            Assert.Equal(NexusFiles.QuadIndices.Select(i => (int)i), root.GetIndices(0));
            Assert.Equal(2, traverser.totalTrianglesRendered);

            // close up both children are fetched; they replace the root's triangles
            camera.transform.position = new Vector3(0, 0, -2);
            Assert.True(Player.StepUntil(() => traverser.totalTrianglesRendered == 4 && Patch(nxo, 1) != null && Patch(nxo, 2) != null
                && Patch(nxo, 1).activeSelf && Patch(nxo, 2).activeSelf, 0.02f, 500, 2));
            Player.Step(0.02f);
            Assert.False(Patch(nxo, 0).activeSelf);
            Assert.True(traverser.isRefined);
            Assert.Equal(3, nxo.nexusCache.nodesInMemory.Count);
        }

        [Fact]
        public void TexturedNodeGetsItsImageAndTextureCoordinates()
        {
            var nxo = LoadBehindLicenceCheck(Publish(NexusFiles.Build(0.01f, textured: true)));
            Assert.True(Player.StepUntil(() => Patch(nxo, 0) != null && Patch(nxo, 0).activeSelf, 0.02f, 500, 2));

            var node = nxo.nexusCache.getNode(0);
            Assert.True(node.hasTexture);
            Assert.Equal(2, node.texture.width);
            Assert.Equal(16ul, node.gpuTextureSizeBytes);
            Assert.Same(node.texture, Patch(nxo, 0).GetComponent<MeshRenderer>().sharedMaterials[0].mainTexture);
            var uv = Patch(nxo, 0).GetComponent<MeshFilter>().sharedMesh.GetVertexAttributes()
                .Single(a => a.attribute == UnityEngine.Rendering.VertexAttribute.TexCoord0);
            Assert.Equal(UnityEngine.Rendering.VertexAttributeFormat.UNorm16, uv.format);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NodeWithNeitherTextureNorColoursGetsItsPositions(bool interleaved)
        {
            var nxo = LoadBehindLicenceCheck(Publish(NexusFiles.Build(0.01f, positionsOnly: true), hall: ",\"useNormals\":false,\"interleaved\":" + (interleaved ? "true" : "false")));
            Assert.True(Player.StepUntil(() => Patch(nxo, 0) != null && Patch(nxo, 0).activeSelf, 0.02f, 500, 2));

            Mesh root = Patch(nxo, 0).GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(new Vector3(1, 1, 0), root.vertices[3]);
            Assert.Equal(60ul, nxo.nexusCache.getNode(0).gpuGeometrySizeBytes); // 4 positions and 6 indices
        }

        [Fact]
        public void NodeWithLargestErrorIsRequestedFirst()
        {
            var nxo = LoadBehindLicenceCheck(Publish(NexusFiles.Build(0.01f)));
            Assert.True(Player.StepUntil(() => Loaded(nxo, 0), 0.02f, 500, 2));

            // the node transform mirrors model x, so node 2 (model x > 0) lies at world x < 0
            camera.transform.position = new Vector3(-0.6f, 0, -2);
            Assert.True(Player.StepUntil(() => nxo.nexusMesh.status[1] != 0 || nxo.nexusMesh.status[2] != 0, 0.02f, 500, 2));
            Assert.NotEqual(0, nxo.nexusMesh.status[2]);
            Assert.Equal(0, nxo.nexusMesh.status[1]);
        }

        [Fact]
        public void CacheStaysWithinBudgetAndEvictsNodesNoLongerSelected()
        {
            // 300 bytes hold the root and one child (124 bytes each)
            var nxo = LoadBehindLicenceCheck(Publish(NexusFiles.Build(0.01f), 300));
            camera.transform.position = new Vector3(0, 0, -2);
            Assert.True(Player.StepUntil(() => nxo.nexusCache.nodesInMemory.Count == 2, 0.02f, 500, 2));
            for (int i = 0; i < 30; i++) Player.Step(0.02f);
            Assert.Equal(2, nxo.nexusCache.nodesInMemory.Count);
            Assert.True(nxo.nexusCache.CalcMemoryUsageHashSet() <= 300);
            uint child = nxo.nexusCache.nodesInMemory.Single(n => n != 0);

            // moving away deselects the child; above 80 % of the budget it is evicted with its patch
            camera.transform.position = new Vector3(0, 0, -50);
            Assert.True(Player.StepUntil(() => nxo.nexusCache.nodesInMemory.Count == 1, 0.02f, 200, 2));
            Player.Step(0.02f);
            Assert.Equal(0u, nxo.nexusCache.nodesInMemory.Single());
            Assert.Equal(0, nxo.nexusMesh.status[child]);
            Assert.True(nxo.nexusCache.pendingDeletedSize > 0);
            Assert.Null(Patch(nxo, (int)child));
        }

        [Fact]
        public void ControlsAndStatsReachEveryPatch()
        {
            var nxo = LoadBehindLicenceCheck(Publish(NexusFiles.Build(0.01f)));
            var loader = Loader(nxo);
            Assert.True(Player.StepUntil(() => Patch(nxo, 0) != null && Patch(nxo, 0).activeSelf, 0.02f, 500, 2));
            Player.Step(0.02f);

            Assert.Equal(0, loader.GetTotalPendingOfAllNexusObjects());
            Assert.Equal(2u, loader.GetSummedTrianglesRenderedOfAllNexusObjects());
            Assert.Equal(2.5f, loader.GetAverageTargetErrorOfAllNexusObjects());
            Assert.True(loader.GetAverageErrorOfAllNexusObjects() > 0);

            Assert.True(nxo.MaterialSetFloat("_Smoothness", 0.25f));
            Assert.True(nxo.MaterialEnableKeyword("_EMISSION"));
            Material patchMaterial = Patch(nxo, 0).GetComponent<MeshRenderer>().sharedMaterials[0];
            Assert.Equal(0.25f, patchMaterial.GetFloat("_Smoothness"));
            Assert.True(patchMaterial.IsKeywordEnabled("_EMISSION"));

            // a clipping plane in front of the model (world z = 5, facing away) culls all of it
            nxo.UpdateClippingPlanes(new List<Galdatec.RalbeTorNexus.ClippingPlane> { new Galdatec.RalbeTorNexus.ClippingPlane(new Vector3(0, 0, 5), new Vector3(0, 0, 1)) });
            Assert.True(Player.StepUntil(() => loader.GetSummedTrianglesRenderedOfAllNexusObjects() == 0, 0.02f, 50, 0));
        }

        [Fact]
        public void AMissingFileDropsItsObjectAndTheOthersLoad()
        {
            // this file is not there
            var nxo = LoadBehindLicenceCheck(Publish(NexusFiles.Build(0.01f), more: ",{\"name\":\"Gone\",\"url\":\"" + backend.BaseUrl
                + "/content/nexus/gone.nxs\",\"scale\":{\"x\":1,\"y\":1,\"z\":1}}"));

            Assert.Equal("Hall", nxo.name);
            Assert.Equal(1, Traverser(nxo).GetCurrentNumNexusObjects());
            Assert.Contains(errors, e => e.Contains("could not init") && e.Contains("Gone"));
        }

        [Fact]
        public void FileThatIsNoNexusFileIsRemoved()
        {
            var loader = CreateLoader(Publish(NexusFiles.Build(0.01f, magic: 0x12345678u)));
            typeof(RalbeTorNexusObjectLoader).GetField("licensed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(loader, true);
            loader.Initialize();

            Assert.True(Player.StepUntil(loader.allReady, 0.02f, 500, 2));
            Assert.Empty(loader.GetNexusObjects());
            Assert.Contains(errors, e => e.Contains("Not a nexus file"));
        }
    }
}
