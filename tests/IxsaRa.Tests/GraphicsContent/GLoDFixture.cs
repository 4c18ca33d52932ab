using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using IxsaRa.Backend;
using IxsaRa.GLoD;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace IxsaRa.Tests.GraphicsContent
{
    /// <summary>
    /// Backend replacement in-process serving a GLoD scene (content files under /content and the
    /// description under /scenes/{id}), a camera, and the runtime's GameObject as the GLoD loader
    /// manager holds it.
    /// </summary>
    sealed class GLoDFixture : IDisposable
    {
        public const string SceneId = "66666666-6666-6666-6666-666666666666";
        public readonly string root = Path.Combine(Path.GetTempPath(), "ixsara-glod-" + Guid.NewGuid().ToString("N"));
        public readonly BackendServer backend;
        public readonly string token;
        public readonly GameObject cameraObject;
        public readonly Camera camera;
        public readonly GLoDRuntime runtime;
        public readonly List<List<GLoDObject>> loadedEvents = new List<List<GLoDObject>>();

        public GLoDFixture()
        {
            Player.Reset();
            Directory.CreateDirectory(Path.Combine(root, "data"));
            var settings = new JObject
            {
                ["contentDir"] = "data",
                ["users"] = new JArray(new JObject { ["email"] = "viewer@example.org", ["password"] = "viewer-pw", ["username"] = "viewer", ["groups"] = new JArray("default") }),
                ["scenes"] = new JArray(new JObject { ["id"] = SceneId, ["name"] = "GLoD hall", ["group"] = "default" })
            };
            string settingsPath = Path.Combine(root, "settings.json");
            File.WriteAllText(settingsPath, settings.ToString());
            backend = BackendServer.Start(0, settingsPath, Path.Combine(root, "store"));
            using (var http = new HttpClient())
            {
                var login = http.PostAsync(backend.BaseUrl + "/auth/login/", new StringContent("{\"email\":\"viewer@example.org\",\"password\":\"viewer-pw\"}", Encoding.UTF8, "application/json")).Result;
                token = (string)JObject.Parse(login.Content.ReadAsStringAsync().Result)["token"];
            }

            cameraObject = new GameObject("Main Camera");
            camera = cameraObject.AddComponent<Camera>();
            LookFrom(-20);

            // As GLoDLoaderManager sets it up: description with the user's token, data without.
            runtime = new GameObject("GLoDLoaderManager").AddComponent<GLoDRuntime>();
            runtime.jsonAuthString = "Token " + token;
            runtime.dataAuthString = "";
            runtime.maxTriangleCount = 1000;
            runtime.onLoaded.AddListener(loadedEvents.Add);
        }

        /// <summary>Camera on the z axis at z looking at the origin (+z), or away from it.</summary>
        public void LookFrom(float z, bool away = false)
        {
            cameraObject.transform.position = new Vector3(0, 0, z);
            cameraObject.transform.rotation = away ? Quaternion.Euler(0, 180, 0) : Quaternion.identity;
        }

        /// <summary>Writes a content file and returns its URL path.</summary>
        public string Serve(string path, byte[] data)
        {
            string file = Path.Combine(root, "data", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
            return "/" + path;
        }

        public static byte[] Texture() => ContentFiles.Png(4, 8, (x, y) => new Color32((byte)(x * 60), (byte)(y * 30), 200, 255));

        /// <summary>
        /// Object "Machine": root node 0 (a 2x2 quad in its own .glb) split into nodes 1 and 2 (1x2
        /// halves packed into one .glod file, read by byte range). Returns the description URL.
        /// </summary>
        public string ServeMachine(float errorThreshold = 300f)
        {
            byte[] rootGlb = ContentFiles.QuadGlb(2f, new[] { 0f, 0f, 0f }, new[] { 1f, 1f, 1f, 1f }, Texture());
            byte[] left = ContentFiles.QuadGlb(1f, new[] { -0.5f, 0f, 0f }, new[] { 1f, 0f, 0f, 1f }, Texture());
            byte[] right = ContentFiles.QuadGlb(1f, new[] { 0.5f, 0f, 0f }, new[] { 0f, 1f, 0f, 1f }, Texture());
            var packed = new byte[left.Length + right.Length];
            left.CopyTo(packed, 0);
            right.CopyTo(packed, left.Length);
            string rootUrl = Serve("content/machine/root.glb", rootGlb);
            string packedUrl = Serve("content/machine/detail.glod", packed);

            object Node(string name, string url, int offset, int size, int parent, float error, float x, float width) => new
            {
                name, url, offset, size, parent, error,
                bboxCenter = new[] { x, 0f, 0f }, bboxSize = new[] { width, 2f, 0.2f },
                triangleCount = 2, memoryFootprint = 1000, textureMemoryFootprint = 170, meshMemoryFootprint = 92
            };
            var description = new
            {
                objects = new[] {
                    new {
                        name = "Machine", url = packedUrl, objectId = 2, errorThreshold, asyncTextureUpload = true,
                        nodes = new[] {
                            Node("machine_root", rootUrl, 0, 0, -1, 4f, 0f, 2f),
                            Node("machine_left", null, 0, left.Length, 0, 1f, -0.5f, 1f),
                            Node("machine_right", null, left.Length, right.Length, 0, 1f, 0.5f, 1f)
                        }
                    }
                }
            };
            Serve("scenes/" + SceneId + "/glod.json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(description)));
            return backend.BaseUrl + "/scenes/" + SceneId + "/glod.json";
        }

        /// <summary>Starts the runtime on the scene (as Initialize does once the licence is granted).</summary>
        public GLoDObject StartScene(string url)
        {
            runtime.url = url;
            runtime.Run(camera, false);
            if (!Player.StepUntil(() => loadedEvents.Count > 0))
                throw new TimeoutException("GLoD description was not loaded.");
            return runtime.GetGLoDObjects().Count > 0 ? runtime.GetGLoDObjects()[0] : null;
        }

        public static bool Shown(GLoDObject glod, int node) =>
            glod.nodes[node].handle != null && glod.nodes[node].handle.loaded && glod.nodes[node].handle.wantsToBeRendered;

        public static bool Settled(GLoDObject glod, params int[] shown)
        {
            for (int i = 0; i < glod.nodes.Count; i++)
                if (Shown(glod, i) != Array.IndexOf(shown, i) >= 0) return false;
            return !glod.loading;
        }

        public void Dispose()
        {
            Player.Reset();
            backend.Dispose();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
