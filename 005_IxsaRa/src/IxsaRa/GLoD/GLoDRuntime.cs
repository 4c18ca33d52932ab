/*
 * Streams level-of-detail models within a triangle and GPU memory budget. Initialize awaits the
 * licence check, then Run finds or adds the memory, texture and mesh managers and the traverser on
 * this GameObject and starts LoadScene without awaiting it. LoadScene downloads the JSON
 * description, builds and registers one GLoDObject per entry through BuildObject, then calls
 * traverser.Allocate and fires onLoaded; Load takes the same BuildObject path for a single GLB.
 * Each frame, Update waits for the previous UpdateCut task, traverses with the current camera and
 * starts the next cut update, so at most one is in flight. Cleanup clears the running flag first,
 * which stops both LoadScene and Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace IxsaRa.GLoD
{
    /// <summary>
    /// Streams GLoD models: after the licence check it reads the scene's GLoD description from url,
    /// builds one GLoDObject per described object with its node tree, registers them with the
    /// GLoDTraverser on the same GameObject and, every frame, lets the traverser refine or collapse
    /// the cut of loaded GLB nodes within the triangle and GPU memory budgets.
    /// </summary>
    public class GLoDRuntime : MonoBehaviour
    {
        public class GameObjectEvent : UnityEvent<GameObject> { }
        public class LoadedEvent : UnityEvent<List<GLoDObject>> { }

        // Licence
        public string licenseID = "";
        public string licenseKey = "";

        // Scene description and data access
        public string url = "";
        /// <summary>
        /// Sent as the AUTHORIZATION header when the description is downloaded; an empty string
        /// sends no header.
        /// </summary>
        public string jsonAuthString = "";
        public string dataAuthString = "";
        /// <summary>
        /// Created by Run when non-empty; BuildObject adds one subfolder per packed .glod or .glbs
        /// object under it.
        /// </summary>
        public string diskCachePath = "";

        // Loading
        public bool verbose = false;
        public bool pvsConstructionMode = false;
        public bool supportDoubleSided = true;
        public string replacementShaderRenderType = "";
        /// <summary>
        /// Passed unchanged to both Traverse and UpdateCut on every frame.
        /// </summary>
        public uint maxTriangleCount = 1000000;
        /// <summary>
        /// Run sets this while LoadScene is pending and LoadScene clears it; Update sets it again
        /// each time it starts a cut update.
        /// </summary>
        [HideInInspector] public bool loading = false;
        [HideInInspector] public int cachedglbNodesCount = 0;

        // Visualization modes, at most one is applied: primitive (plain material), node (one colour
        // per node) or object (one colour per object).
        public bool primitiveVisualization = false;
        public bool nodeVisualization = false;
        public bool objectVisualization = false;

        /// <summary>
        /// True once the cut stopped changing, false again as soon as it changes.
        /// </summary>
        [HideInInspector] public bool prevFrameRefinedState = false;

        /// <summary>
        /// Fired with all GLoD objects once the scene's description is read and its objects are built,
        /// before their nodes load.
        /// </summary>
        public LoadedEvent onLoaded = new LoadedEvent();

        /// <summary>
        /// Fired with the runtime's GameObject when Cleanup has finished.
        /// </summary>
        public GameObjectEvent onCleanup = new GameObjectEvent();

        [HideInInspector] public GLBTextureManager texMngr;
        [HideInInspector] public GLBMeshManager meshMngr;
        [HideInInspector] public GLoDMemoryManager memMngr;

        GLoDTraverser traverser;
        Camera frustumCamera;
        bool singleStereo = false;
        bool running = false;
        /// <summary>
        /// The traverser's last UpdateCut task. Update starts a new one only after this has
        /// completed, so cut updates never overlap.
        /// </summary>
        Task cutUpdate = null;
        /// <summary>
        /// The mode last pushed to the objects: 0 none, 1 primitive, 2 node, 3 object. Cleanup
        /// resets it to 0, so a set flag is applied again afterwards.
        /// </summary>
        int visualizationMode = 0;
        /// <summary>
        /// Hash of all cuts as of the last frame, compared in Update to notice any change in the
        /// cut.
        /// </summary>
        long lastCutSignature = 0;

        #region Scene description (plain JSON)
        /// <summary>
        /// { "objects": [ GLoDObjectDescription, ... ] }
        /// </summary>
        public class GLoDSceneDescription
        {
            /// <summary>
            /// A JSON null here leaves the list null, which LoadScene checks for before building.
            /// </summary>
            public List<GLoDObjectDescription> objects = new List<GLoDObjectDescription>();
        }

        /// <summary>
        /// One streamed model. Node urls are relative to the description's url; a node without url
        /// is the byte range offset/size of the object's url (a packed .glod file).
        /// </summary>
        public class GLoDObjectDescription
        {
            public string name = "";
            public string url = "";
            public string guuid = "";
            public int objectId = 0;
            /// <summary>
            /// Three values x, y, z in the parent's local space; BuildObject ignores arrays of any
            /// other length, as it does for rotation and scale.
            /// </summary>
            public float[] position;
            /// <summary>
            /// Euler angles in degrees, applied as localEulerAngles.
            /// </summary>
            public float[] rotation;
            public float[] scale;
            public float errorThreshold = 1.0f;
            public bool useNewErrorMetric = false;
            public bool enableTexturePooling = false;
            public bool asyncTextureUpload = false;
            public bool flattenHierarchy = false;
            public bool generateCollider = false;
            public string layer = "";
            public string overrideShader = "";
            /// <summary>
            /// A JSON null keeps the config's own list, because BuildObject copies this only when
            /// non-null.
            /// </summary>
            public List<GLoDConfig.MaterialOverrideSettings> materialOverrideSettings = new List<GLoDConfig.MaterialOverrideSettings>();
            /// <summary>
            /// A node's index in this list is its id, and parent values refer to these indices.
            /// </summary>
            public List<GLoDNodeDescription> nodes = new List<GLoDNodeDescription>();
        }

        /// <summary>
        /// One node of the level-of-detail tree: parent -1 for a root; error is the node's geometric
        /// error (edge length in model units) that the screen-space metric projects.
        /// </summary>
        public class GLoDNodeDescription
        {
            public string name = "";
            public string url = "";
            public ulong offset = 0;
            public ulong size = 0;
            /// <summary>
            /// Any value outside 0..count-1, not only -1, makes the node a root.
            /// </summary>
            public int parent = -1;
            public float error = 0f;
            /// <summary>
            /// Missing or not three values becomes Vector3.zero through ToVector3; the same holds
            /// for bboxSize.
            /// </summary>
            public float[] bboxCenter;
            public float[] bboxSize;
            public uint triangleCount = 0;
            public ulong memoryFootprint = 0;
            public ulong textureMemoryFootprint = 0;
            public ulong meshMemoryFootprint = 0;
        }
        #endregion

        #region Lifecycle
        /// <summary>
        /// Checks the licence, then starts the runtime; the description is read afterwards and
        /// onLoaded fires when its objects are built. A refused licence leaves the runtime stopped.
        /// </summary>
        public async Task Initialize(Camera camera, bool stereo)
        {
            // A second call while running returns at once, without a second licence check.
            if (running)
                return;

            // Nothing is created before the check completes, so a refused licence leaves no
            // managers or traverser behind.
            bool licensed = await CheckLicense();
            if (!licensed)
            {
                Debug.LogError("GLoDRuntime.Initialize: ERROR - licence refused for id '" + licenseID + "', GLoD streaming does not start.");
                return;
            }

            Run(camera, stereo);
        }

        /// <summary>
        /// The part of Initialize behind the licence check.
        /// </summary>
        internal void Run(Camera camera, bool stereo)
        {
            // Must come first: it creates the traverser that the following lines use.
            EnsureManagers();
            frustumCamera = camera;
            singleStereo = stereo;
            traverser.frustumCamera = camera;

            // A pass without objects gives the traverser the camera's frustum planes before the
            // first object is traversed.
            if (camera != null)
                traverser.Traverse(maxTriangleCount);

            // CreateDirectory also creates missing parent folders and does nothing when the folder
            // exists.
            if (!string.IsNullOrEmpty(diskCachePath))
                Directory.CreateDirectory(diskCachePath);

            running = true;
            loading = true;
            // Not awaited, so Run returns before the description is read; a fault is logged
            // through its inner exception, since the task wraps it in an AggregateException.
            LoadScene().ContinueWith(t => Debug.LogException(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        }

        async Task LoadScene()
        {
            List<GLoDObject> built = new List<GLoDObject>();
            if (!string.IsNullOrEmpty(url))
            {
                // DownloadText returns null on failure; the scene then stays null, no objects are
                // built, but Allocate and onLoaded still run.
                string json = await DownloadText(url, jsonAuthString);
                GLoDSceneDescription scene = null;
                if (json != null)
                {
                    // Malformed JSON is logged and handled like an empty scene.
                    try
                    {
                        scene = JsonConvert.DeserializeObject<GLoDSceneDescription>(json);
                    }
                    catch (JsonException e)
                    {
                        Debug.LogError("GLoDRuntime: ERROR - invalid GLoD description at " + url + ": " + e.Message);
                    }
                }

                // Cleanup may have run during the download; returning here skips building,
                // Allocate and onLoaded.
                if (!running)
                    return;

                if (scene != null && scene.objects != null)
                {
                    foreach (GLoDObjectDescription description in scene.objects)
                    {
                        GLoDObject glod = BuildObject(description, url);
                        if (glod != null)
                            built.Add(glod);
                    }
                }
            }

            // Called once after every object of the scene is registered.
            traverser.Allocate();
            loading = false;
            // Passes every object registered with the traverser, which includes any added earlier
            // through Load.
            onLoaded.Invoke(GetGLoDObjects());
        }

        void Update()
        {
            if (!running || traverser == null || frustumCamera == null)
                return;

            // Runs before the cut gating, so a changed visualization flag is applied even while a
            // cut update is still pending.
            ApplyVisualizationMode();

            // A finished task is logged if it faulted and then dropped, so each fault is reported
            // once.
            if (cutUpdate != null)
            {
                if (!cutUpdate.IsCompleted)
                    return;
                if (cutUpdate.IsFaulted)
                    Debug.LogException(cutUpdate.Exception.InnerException);
                cutUpdate = null;
            }
            // While the traverser is still loading, neither a traversal nor a new cut update
            // starts.
            if (traverser.loading)
                return;

            // Any change in a cut or in the number of nodes in memory clears the refined state; it
            // is set again only once the traverser reports IsRefined.
            long signature = CutSignature();
            if (signature != lastCutSignature)
            {
                prevFrameRefinedState = false;
                lastCutSignature = signature;
            }

            traverser.frustumCamera = frustumCamera;
            // The traversal uses this frame's camera and the same triangle budget that UpdateCut
            // receives next.
            traverser.Traverse(maxTriangleCount);
            if (traverser.IsRefined())
                prevFrameRefinedState = true;

            loading = true;
            // Update returns early on the following frames until this task completes.
            cutUpdate = traverser.UpdateCut(maxTriangleCount);
        }

        /// <summary>
        /// Stops streaming, destroys all GLoD objects and frees their memory, then fires onCleanup.
        /// </summary>
        public async Task Cleanup()
        {
            // Cleared before the awaits so that Update and a pending LoadScene stop at their
            // running checks while cleanup proceeds.
            running = false;
            if (traverser != null)
            {
                await traverser.Cleanup();
            }
            if (texMngr != null)
            {
                texMngr.Cleanup();
            }
            // Resetting these lets a later Initialize start from the same state as a fresh
            // component.
            cutUpdate = null;
            loading = false;
            cachedglbNodesCount = 0;
            prevFrameRefinedState = false;
            visualizationMode = 0;
            lastCutSignature = 0;
            onCleanup.Invoke(gameObject);
        }

        public bool IsRunning()
        {
            return running;
        }

        public bool IsPlatformSingleStereo()
        {
            return singleStereo;
        }

        public List<GLoDObject> GetGLoDObjects()
        {
            // An empty list instead of null lets callers iterate without a null check.
            if (traverser == null || traverser.GetGLoDObjects() == null)
                return new List<GLoDObject>();
            return traverser.GetGLoDObjects();
        }
        #endregion

        #region Models
        /// <summary>
        /// Adds one GLB model as a single-node GLoD object. Without footprints in cfg a warm-up load
        /// measures them first.
        /// </summary>
        public async Task<GLoDObject> Load(GLoDConfig cfg)
        {
            // Load needs the traverser that Run creates, so it refuses to work until the runtime
            // is running.
            if (!running)
            {
                Debug.LogWarning("GLoDRuntime.Load: WARNING - runtime is not running, " + cfg.url + " is not loaded.");
                return null;
            }

            // The warm-up runs only when both footprints are zero; either value being set skips
            // it.
            if (cfg.triangleCount == 0 && cfg.memoryFootprint == 0)
            {
                await WarmUp(cfg);
            }

            GLoDObjectDescription description = new GLoDObjectDescription();
            // cfg.url must be absolute, since new Uri throws UriFormatException otherwise. A url
            // whose path is /models/chair.glb gives the name chair; the query is ignored.
            description.name = string.IsNullOrEmpty(cfg.fixtureId) ? Path.GetFileNameWithoutExtension(new Uri(cfg.url).AbsolutePath) : cfg.fixtureId;
            // With singleNodeConfig set, BuildObject makes one root node whose config is an
            // unchanged clone of cfg.
            GLoDObject glod = BuildObject(description, cfg.url, cfg);
            // Called again so the traverser takes the newly registered object into account.
            traverser.Allocate();
            return glod;
        }

        /// <summary>
        /// Removes a GLoD object from streaming and destroys it, once no split is running.
        /// </summary>
        public async Task Delete(GLoDObject glod, bool unload)
        {
            if (glod == null)
                return;

            // Removing an object during a split could change the node lists it works on, so this
            // yields until the traverser has finished loading.
            while (traverser != null && traverser.loading)
                await Task.Yield();

            if (traverser != null && traverser.IsGLoDObjectRegistered(glod))
                traverser.RemoveGLoDObject(glod);

            glod.Cleanup();
            Destroy(glod.gameObject);

            // Frees assets that nothing references any more, such as the removed object's textures
            // and meshes, and yields until that is done.
            if (unload)
            {
                AsyncOperation op = Resources.UnloadUnusedAssets();
                while (!op.isDone)
                    await Task.Yield();
            }
        }

        /// <summary>
        /// Loads the GLB once in warm-up mode, which only measures triangles and memory into cfg,
        /// then frees what the measuring created.
        /// </summary>
        async Task WarmUp(GLoDConfig cfg)
        {
            GameObject go = new GameObject("GLoDWarmUp");
            // Parented to the runtime so that it lives under the same hierarchy as the streamed
            // objects.
            go.transform.SetParent(transform, false);
            GLBObject handle = go.AddComponent<GLBObject>();
            handle.cfg = cfg;
            handle.streamer = this;
            handle.texMngr = texMngr;
            handle.meshMngr = meshMngr;
            handle.memMngr = memMngr;
            handle.dataAuthString = dataAuthString;
            handle.diskCachePath = diskCachePath;
            handle.supportDoubleSided = supportDoubleSided;
            handle.replacementShaderRenderType = replacementShaderRenderType;
            handle.SetDefaultShader();
            handle.SetFilenames();
            // handle.cfg is the caller's cfg object itself, so the measured triangle and memory
            // values are in place when Load continues.
            await handle.Load(true);
            // Only the handle's loaded data is released here; the GameObject is destroyed on the
            // next line.
            handle.Cleanup(false);
            Destroy(go);
        }

        /// <summary>
        /// Builds the GameObject, config and node tree of one object and registers it with the
        /// traverser; for a single GLB, singleNodeConfig replaces the description's settings and
        /// nodes.
        /// </summary>
        GLoDObject BuildObject(GLoDObjectDescription description, string baseUrl, GLoDConfig singleNodeConfig = null)
        {
            GameObject go = new GameObject(string.IsNullOrEmpty(description.name) ? "GLoDObject" : description.name);
            go.transform.SetParent(transform, false);
            if (description.position != null && description.position.Length == 3)
                go.transform.localPosition = new Vector3(description.position[0], description.position[1], description.position[2]);
            if (description.rotation != null && description.rotation.Length == 3)
                go.transform.localEulerAngles = new Vector3(description.rotation[0], description.rotation[1], description.rotation[2]);
            if (description.scale != null && description.scale.Length == 3)
                go.transform.localScale = new Vector3(description.scale[0], description.scale[1], description.scale[2]);

            GLoDObject glod = go.AddComponent<GLoDObject>();
            glod.streamer = this;
            glod.objectId = description.objectId;

            GLoDConfig cfg;
            if (singleNodeConfig != null)
            {
                // Cloned so the object does not share its config with the caller.
                cfg = singleNodeConfig.Clone();
            }
            else
            {
                cfg = new GLoDConfig();
                // Node urls and the object url are resolved against the description's url; an
                // empty url stays empty, and nodes without their own url then read byte ranges of
                // it.
                cfg.url = string.IsNullOrEmpty(description.url) ? "" : Resolve(baseUrl, description.url);
                cfg.guuid = description.guuid ?? "";
                cfg.fixtureId = description.name ?? "";
                cfg.errorThreshold = description.errorThreshold;
                cfg.useNewErrorMetric = description.useNewErrorMetric;
                cfg.enableTexturePooling = description.enableTexturePooling;
                cfg.asyncTextureUpload = description.asyncTextureUpload;
                cfg.flattenHierarchy = description.flattenHierarchy;
                cfg.generateCollider = description.generateCollider;
                cfg.layer = description.layer ?? "";
                cfg.overrideShader = description.overrideShader ?? "";
                if (description.materialOverrideSettings != null)
                    cfg.materialOverrideSettings = description.materialOverrideSettings;
            }
            glod.cfg = cfg;

            // Node configs start from the object's settings.
            List<GLoDNodeDescription> nodeDescriptions = description.nodes;
            if (singleNodeConfig != null)
            {
                // A fresh node description: parent -1 and error 0, so the single node is both root
                // and leaf.
                nodeDescriptions = new List<GLoDNodeDescription> { new GLoDNodeDescription() };
            }
            int count = nodeDescriptions.Count;
            glod.errors = new float[count];
            glod.parents = new int[count];
            glod.childrens = new List<List<int>>();
            glod.siblings = new int[count];
            glod.runtimeErrors = new float[count];
            glod.hot = new bool[count];
            glod.status = new bool[count];

            for (int i = 0; i < count; i++)
            {
                GLoDNodeDescription node = nodeDescriptions[i];
                // Each node gets its own clone, so fields set for one node do not leak into the
                // others or into the object's config.
                GLoDConfig nodeCfg = cfg.Clone();
                if (singleNodeConfig == null)
                {
                    // A node with its own url is a separate file and drops the object's guuid;
                    // otherwise it keeps the object's url and guuid and is read by offset and
                    // size.
                    if (!string.IsNullOrEmpty(node.url))
                    {
                        nodeCfg.url = Resolve(baseUrl, node.url);
                        nodeCfg.guuid = "";
                    }
                    nodeCfg.offset = node.offset;
                    nodeCfg.size = node.size;
                    // Unnamed nodes get the object's name plus their index, e.g. node 3 of Tower
                    // becomes Tower_3.
                    nodeCfg.fixtureId = string.IsNullOrEmpty(node.name) ? cfg.fixtureId + "_" + i : node.name;
                    nodeCfg.bboxCenter = ToVector3(node.bboxCenter);
                    nodeCfg.bboxSize = ToVector3(node.bboxSize);
                    nodeCfg.triangleCount = node.triangleCount;
                    nodeCfg.memoryFootprint = node.memoryFootprint;
                    nodeCfg.textureMemoryFootprint = node.textureMemoryFootprint;
                    nodeCfg.meshMemoryFootprint = node.meshMemoryFootprint;
                }
                glod.nodes.Add(new GLoDObject.Node { handle = null, cfg = nodeCfg, id = i });
                glod.errors[i] = node.error;
                glod.parents[i] = node.parent;
                glod.siblings[i] = -1;
                glod.childrens.Add(new List<int>());
            }

            // A second pass, so a child listed before its parent is still linked. With 5 nodes, a
            // parent of 7 is reset to -1 and that node becomes a root.
            for (int i = 0; i < count; i++)
            {
                int parent = glod.parents[i];
                if (parent < 0 || parent >= count)
                {
                    glod.parents[i] = -1;
                    glod.roots.Add(i);
                }
                else
                {
                    glod.childrens[parent].Add(i);
                }
            }

            // Counts the nodes without children.
            glod.leafCount = 0;
            for (int i = 0; i < count; i++)
            {
                List<int> children = glod.childrens[i];
                if (children.Count == 0)
                    glod.leafCount++;
                // The hierarchy merges pairs: only two children are siblings of each other.
                if (children.Count == 2)
                {
                    // Only a node with exactly two children links them as siblings; all other
                    // nodes keep -1.
                    glod.siblings[children[0]] = children[1];
                    glod.siblings[children[1]] = children[0];
                }
            }

            // The object's box is the union of its roots' boxes.
            if (singleNodeConfig == null && glod.roots.Count > 0)
            {
                // Starts from the first root's box and encapsulates every root. Roots of size 2
                // centered at (0,0,0) and (4,0,0) give center (2,0,0) and size (6,2,2).
                Bounds bounds = new Bounds(glod.nodes[glod.roots[0]].cfg.bboxCenter, glod.nodes[glod.roots[0]].cfg.bboxSize);
                foreach (int root in glod.roots)
                {
                    bounds.Encapsulate(new Bounds(glod.nodes[root].cfg.bboxCenter, glod.nodes[root].cfg.bboxSize));
                }
                cfg.bboxCenter = bounds.center;
                cfg.bboxSize = bounds.size;
            }

            // Loading starts from the coarsest level: the initial cut is the list of roots.
            glod.cut.AddRange(glod.roots);

            // Packed .glod/.glbs files are cached per object in their own folder.
            if (!string.IsNullOrEmpty(diskCachePath) && cfg.url != "")
            {
                // Taken from the url's path, so a query string does not change the extension.
                string extension = Path.GetExtension(new Uri(cfg.url).AbsolutePath);
                if (extension == ".glod" || extension == ".glbs")
                {
                    // The folder is named after the guuid, or after the url's file name when no
                    // guuid is set.
                    string guuid = cfg.guuid == "" ? Path.GetFileNameWithoutExtension(cfg.url) : cfg.guuid;
                    Directory.CreateDirectory(Path.Combine(diskCachePath, guuid));
                }
            }

            // Read before Register is called.
            glod.traversalId = traverser.GetGLoDObjectsCount();
            traverser.Register(glod);
            return glod;
        }
        #endregion

        #region Settings
        /// <summary>
        /// Sets the GPU memory budget as a share (0..1) of the device's graphics memory.
        /// </summary>
        public void SetMemoryBudget(float fractionOfGraphicsMemory)
        {
            // Lets the budget be set before Initialize, since this creates the memory manager if
            // needed.
            EnsureManagers();
            memMngr.SetBudget(fractionOfGraphicsMemory);
        }

        public void SetAsyncTextureUploadMode(bool interleaved, int asyncUploadSliceSize)
        {
            foreach (GLoDObject glod in GetGLoDObjects())
            {
                glod.SetAsyncTextureUploadMode(interleaved, asyncUploadSliceSize);
            }
        }

        void ApplyVisualizationMode()
        {
            // Flags are checked in order, so the first set one wins: node and object both set give
            // mode 2.
            int mode = primitiveVisualization ? 1 : nodeVisualization ? 2 : objectVisualization ? 3 : 0;
            // Objects are only updated when the mode changes, not on every frame.
            if (mode == visualizationMode)
                return;
            visualizationMode = mode;

            List<GLoDObject> objects = GetGLoDObjects();
            for (int i = 0; i < objects.Count; i++)
            {
                // Seeded with the object's index, so an object keeps its colour across mode
                // changes as long as the list order stays the same.
                System.Random random = new System.Random(i + 1);
                objects[i].objectColor = new Color((float)random.NextDouble(), (float)random.NextDouble(), (float)random.NextDouble());
                objects[i].SetVisualizationMode(mode);
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Reuses components already on this GameObject, adds only missing ones and rewires their
        /// references, so repeated calls from Run and SetMemoryBudget are harmless.
        /// </summary>
        void EnsureManagers()
        {
            if (memMngr == null)
                memMngr = GetComponent<GLoDMemoryManager>();
            if (memMngr == null)
                memMngr = gameObject.AddComponent<GLoDMemoryManager>();
            if (texMngr == null)
                texMngr = GetComponent<GLBTextureManager>();
            if (texMngr == null)
                texMngr = gameObject.AddComponent<GLBTextureManager>();
            if (meshMngr == null)
                meshMngr = GetComponent<GLBMeshManager>();
            if (meshMngr == null)
                meshMngr = gameObject.AddComponent<GLBMeshManager>();
            memMngr.texMngr = texMngr;
            memMngr.meshMngr = meshMngr;

            if (traverser == null)
                traverser = GetComponent<GLoDTraverser>();
            if (traverser == null)
                traverser = gameObject.AddComponent<GLoDTraverser>();
            traverser.streamer = this;
        }

        /// <summary>
        /// Asks the Galdatec licence server whether licenseID/licenseKey may run the GLoD module.
        /// </summary>
        async Task<bool> CheckLicense()
        {
            // An empty id or key fails the check without contacting the licence server.
            if (string.IsNullOrEmpty(licenseID) || string.IsNullOrEmpty(licenseKey))
                return false;
            return await Galdatec.Licensing.LicenseServer.Validate(licenseID, licenseKey, "GLoD", "IxsaRa GLoD Runtime");
        }

        async Task<string> DownloadText(string address, string authString)
        {
            // The using block disposes the request only after the awaited result has arrived.
            using (UnityWebRequest uwr = UnityWebRequest.Get(address))
            {
                if (!string.IsNullOrEmpty(authString))
                {
                    uwr.SetRequestHeader("AUTHORIZATION", authString);
                }

                var tcs = new TaskCompletionSource<string>();
                // Bridges the request's completed event into an awaitable task; a failed request
                // resolves to null instead of throwing.
                uwr.SendWebRequest().completed += operation =>
                {
                    if (UnityWebRequest.Result.Success != uwr.result)
                    {
                        Debug.LogError($"GLoDRuntime: ERROR requesting {address} -> {uwr.error}");
                        tcs.SetResult(null);
                    }
                    else
                    {
                        tcs.SetResult(uwr.downloadHandler.text);
                    }
                };
                return await tcs.Task;
            }
        }

        /// <summary>
        /// baseUrl must be absolute. A base whose path is /scenes/city.json with nodes/a.glb gives
        /// the path /scenes/nodes/a.glb; an absolute relative url replaces the base.
        /// </summary>
        static string Resolve(string baseUrl, string relative)
        {
            return new Uri(new Uri(baseUrl), relative).ToString();
        }

        static Vector3 ToVector3(float[] values)
        {
            if (values == null || values.Length != 3)
                return Vector3.zero;
            return new Vector3(values[0], values[1], values[2]);
        }

        /// <summary>
        /// Folds each object's cut size, cut ids and count of nodes in memory into one value, in
        /// list order. One object with cut [0] and one node in memory: 17*31+1=528, 528*31+0=16368,
        /// 16368*31+1=507409.
        /// </summary>
        long CutSignature()
        {
            long signature = 17;
            foreach (GLoDObject glod in GetGLoDObjects())
            {
                signature = signature * 31 + glod.cut.Count;
                foreach (int id in glod.cut)
                {
                    signature = signature * 31 + id;
                }
                signature = signature * 31 + glod.nodesInMemory.Count;
            }
            return signature;
        }
        #endregion
    }
}
