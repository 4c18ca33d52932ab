using System.IO;
using System.Linq;
using IxsaRa.GLoD;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.GraphicsContent
{
    [Collection("Engine")]
    public class GLoDStreamingTests : System.IDisposable
    {
        readonly GLoDFixture f = new GLoDFixture();

        public void Dispose() => f.Dispose();

        [Fact]
        public void GlbModelIsMeasuredThenLoadedIntoGameObjectsAndDeleted()
        {
            string url = f.backend.BaseUrl + f.Serve("content/models/part.glb",
                ContentFiles.QuadGlb(1f, new[] { 1f, 2f, 3f }, new[] { 0.5f, 0.25f, 1f, 1f }, GLoDFixture.Texture()));
            f.StartScene("");

            var load = f.runtime.Load(new GLoDConfig { url = url });
            Assert.True(Player.StepUntil(() => load.IsCompleted));
            GLoDObject glod = load.Result;

            // The warm-up load measured the footprints: 4x8 RGBA texture with mips, 92 bytes of mesh.
            GLoDConfig cfg = glod.nodes[0].cfg;
            Assert.Equal((2u, 170ul, 92ul, 262ul), (cfg.triangleCount, cfg.textureMemoryFootprint, cfg.meshMemoryFootprint, cfg.memoryFootprint));

            Assert.True(Player.StepUntil(() => GLoDFixture.Shown(glod, 0)));
            MeshFilter filter = glod.GetComponentsInChildren<MeshFilter>().Single();
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, filter.sharedMesh.triangles);
            Assert.Equal(new Vector3(0.5f, 0.5f, 0f), filter.sharedMesh.vertices[2]);
            // glTF is right-handed: the loaded model is mirrored on x into Unity's space.
            Assert.Equal(new Vector3(-1, 2, 3), filter.transform.position);

            Material material = filter.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal("QuadMaterial", material.name);
            Assert.Equal(new Vector4(0.5f, 0.25f, 1f, 1f), material.GetVector("_Color"));
            Assert.Equal(0.25f, material.GetFloat("_Metallic"));
            Texture texture = material.GetTexture("_MainTex");
            Assert.Equal((4, 8), (texture.width, texture.height));
            Assert.Equal(92ul + 170ul, f.runtime.memMngr.GetCurrentGPUMemoryBytes());

            var delete = f.runtime.Delete(glod, true);
            Assert.True(Player.StepUntil(() => delete.IsCompleted));
            Player.Step(0.02f);
            Assert.True(glod == null);
            Assert.Empty(f.runtime.GetGLoDObjects());
            Assert.Equal(0ul, f.runtime.memMngr.GetCurrentGPUMemoryBytes());
        }

        [Fact]
        public void CutIsRefinedWhenCameraComesCloseAndCollapsedWhenItLeaves()
        {
            GLoDObject glod = f.StartScene(f.ServeMachine());
            Assert.Equal("Machine", glod.name);
            Assert.Single(f.loadedEvents);

            Assert.True(Player.StepUntil(() => GLoDFixture.Settled(glod, 0)));
            for (int i = 0; i < 10; i++) Player.Step(0.02f);
            Assert.True(GLoDFixture.Settled(glod, 0));
            Assert.Null(glod.nodes[1].handle);
            // Textures of this model are decoded off the main thread into render textures.
            Texture uploaded = glod.nodes[0].handle.GetMaterials()[0].GetTexture("_MainTex");
            Assert.Equal((4, 8), (Assert.IsType<RenderTexture>(uploaded).width, uploaded.height));

            f.LookFrom(-3);
            Assert.True(Player.StepUntil(() => GLoDFixture.Settled(glod, 1, 2)));
            Player.Step(0.02f);
            Assert.Equal(new[] { 1, 2 }, glod.cut.OrderBy(i => i));
            Assert.Equal(4, f.runtime.GetComponent<GLoDTraverser>().triangleCount);
            // Both halves came from byte ranges of one packed file.
            var halves = glod.GetComponentsInChildren<MeshFilter>().Where(m => m.gameObject.activeInHierarchy).Select(m => m.transform.position.x).OrderBy(x => x);
            Assert.Equal(new[] { -0.5f, 0.5f }, halves);
            Assert.Equal("machine_right", glod.nodes[2].handle.name);

            f.LookFrom(-20);
            Assert.True(Player.StepUntil(() => GLoDFixture.Settled(glod, 0)));
            Assert.Equal(new[] { 0 }, glod.cut);
            Assert.Contains(1, glod.deleteCandidate);

            int cleanups = 0;
            f.runtime.onCleanup.AddListener(go => cleanups++);
            var cleanup = f.runtime.Cleanup();
            Assert.True(Player.StepUntil(() => cleanup.IsCompleted));
            Player.Step(0.02f);
            Assert.Equal(1, cleanups);
            Assert.False(f.runtime.IsRunning());
            Assert.True(glod == null);
            Assert.Equal(0ul, f.runtime.memMngr.GetCurrentGPUMemoryBytes());
        }

        [Fact]
        public void RefinementStaysWithinTriangleAndMemoryBudgets()
        {
            f.runtime.maxTriangleCount = 3;
            GLoDObject glod = f.StartScene(f.ServeMachine());
            f.LookFrom(-3);
            Assert.True(Player.StepUntil(() => GLoDFixture.Settled(glod, 0)));
            for (int i = 0; i < 30; i++) Player.Step(0.02f);
            Assert.True(GLoDFixture.Settled(glod, 0));

            // Triangles fit now, but the two halves (1000 bytes each) do not fit the memory left.
            f.runtime.maxTriangleCount = 1000;
            f.runtime.memMngr.maxGPUMemoryBytes = f.runtime.memMngr.GetCurrentGPUMemoryBytes() + 1500;
            for (int i = 0; i < 30; i++) Player.Step(0.02f);
            Assert.True(GLoDFixture.Settled(glod, 0));

            f.runtime.memMngr.maxGPUMemoryBytes = 1 << 30;
            Assert.True(Player.StepUntil(() => GLoDFixture.Settled(glod, 1, 2)));
        }

        [Fact]
        public void NodesOutsideTheFrustumOrBehindAnInfiniteClippingPlaneAreNotLoaded()
        {
            f.LookFrom(-3, away: true);
            GLoDObject glod = f.StartScene(f.ServeMachine());
            for (int i = 0; i < 30; i++) Player.Step(0.02f);
            Assert.Null(glod.nodes[0].handle);

            // Zero dimensions make the plane infinite; the model lies behind it.
            glod.RegisterClippingPlane(1, true, Matrix4x4.identity, new Vector3(0, 0, 1), Vector3.forward, Vector2.zero);
            f.LookFrom(-3);
            for (int i = 0; i < 30; i++) Player.Step(0.02f);
            Assert.Null(glod.nodes[0].handle);

            glod.EnableClippingPlane(1, false);
            Assert.True(Player.StepUntil(() => GLoDFixture.Shown(glod, 0)));
        }

        [Fact]
        public void ObjectControlsReachTheLoadedNodesMaterials()
        {
            GLoDObject glod = f.StartScene(f.ServeMachine());
            Assert.True(Player.StepUntil(() => GLoDFixture.Settled(glod, 0)));
            GLBObject root = glod.nodes[0].handle;
            MeshRenderer renderer = root.GetComponentsInChildren<MeshRenderer>(true).Single();

            glod.SetUniformFloat("_Highlight", 0.5f);
            Assert.Equal(0.5f, root.GetMaterials()[0].GetFloat("_Highlight"));

            glod.RegisterClippingPlane(7, true, Matrix4x4.Translate(new Vector3(0, 0, 4)), new Vector3(0, 0, 4), Vector3.forward, new Vector2(1, 1));
            glod.UpdateClippingPlaneVisualization(7, Color.red, 0.25f);
            Material material = root.GetMaterials()[0];
            Assert.True(material.IsKeywordEnabled("RalbeTorGLB_CLIPPING"));
            Assert.Equal(1, material.GetInt("_NumClippingPlanes"));
            Assert.Equal(Matrix4x4.Translate(new Vector3(0, 0, 4)), material.GetMatrixArray("_PlaneMatrices")[0]);
            Assert.Equal(new Vector4(1, 0.25f, 2, 1), material.GetVectorArray("_PlaneVisParameters")[0]);
            glod.EnableClippingPlane(7, false);
            Assert.False(material.IsKeywordEnabled("RalbeTorGLB_CLIPPING"));

            // The runtime's node visualization gives every node one colour of its own.
            f.runtime.nodeVisualization = true;
            Player.Step(0.02f);
            Assert.True(renderer.sharedMaterial.IsKeywordEnabled("RalbeTorGLB_NODE"));
            f.runtime.nodeVisualization = false;
            Player.Step(0.02f);
            Assert.Same(material, renderer.sharedMaterial);

            glod.Hide();
            Player.Step(0.02f);
            Assert.False(renderer.gameObject.activeInHierarchy);
            for (int i = 0; i < 10; i++) Player.Step(0.02f);
            Assert.False(GLoDFixture.Shown(glod, 0));
            glod.UnHide();
            Assert.True(Player.StepUntil(() => GLoDFixture.Shown(glod, 0)));
            Assert.True(renderer.gameObject.activeInHierarchy);
        }

        [Fact]
        public void PreCacheWritesEveryNodeToDisk()
        {
            string cache = Path.Combine(f.root, "cache", "tri");
            f.runtime.diskCachePath = cache;
            f.LookFrom(-3, away: true);
            GLoDObject glod = f.StartScene(f.ServeMachine());

            var preCache = glod.PreCache();
            Assert.True(Player.StepUntil(() => preCache.IsCompleted));
            Assert.Equal(3, f.runtime.cachedglbNodesCount);
            Assert.True(File.Exists(Path.Combine(cache, "root.glb")));
            byte[] right = File.ReadAllBytes(Path.Combine(cache, "detail", "machine_right.glb"));
            Assert.Equal(0x46546C67u, System.BitConverter.ToUInt32(right, 0));
            Assert.True(glod.nodes.All(n => n.handle == null));
        }

        [Fact]
        public void RuntimeDoesNotStartWhenTheLicenceIsRefused()
        {
            f.runtime.licenseID = "YOUR_GLOD_LICENSE_ID";
            f.runtime.licenseKey = "YOUR_GLOD_LICENSE_KEY";
            f.runtime.url = f.ServeMachine();

            var init = f.runtime.Initialize(f.camera, false);
            Assert.True(Player.StepUntil(() => init.IsCompleted));
            for (int i = 0; i < 10; i++) Player.Step(0.02f);
            Assert.False(f.runtime.IsRunning());
            Assert.Empty(f.runtime.GetGLoDObjects());
            Assert.Empty(f.loadedEvents);
        }
    }
}
