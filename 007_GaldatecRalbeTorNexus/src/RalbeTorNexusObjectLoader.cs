namespace Galdatec.RalbeTorNexus
{

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using UnityEngine;
    using UnityEngine.Networking;
    using UnityEngine.Rendering;
    using UnityEngine.Events;

    /// <summary>
    /// This class loads a RalbeTorNexusObjectConfig, that describes an object to load, namely a
    /// nxs content URLs and other config settings for it.
    /// The class RalbeTorNexusObject contains the code to
    /// actually load a nxs content and allocate
    /// resources in memory and to keep them up2date.
    /// </summary>
    [Serializable]
    public class RalbeTorNexusObjectConfig
    {
        public bool cacheHeader = false;

        public string name = "";
        public string url = "";
        public string urlSecondary = "";
        public string urlTextureRes = "";

        /// <summary>
        /// The name of the shader to be used by the loader.
        /// </summary>
        public string shader = "";

        /// <summary>
        /// The name of the shader to be used by the loader when using URP materials:
        /// </summary>
        public string shader_urp = "";

        public string guuid = "";

        public string authString;

        // position, roation, scale

        public UnityEngine.Vector3 position = new Vector3(0,0,0);

        public UnityEngine.Vector3 rotation = new Vector3(0,0,0);

        public UnityEngine.Vector3 scale = new Vector3(0, 0, 0); // note -1 on z is a mirror (covert from left to right hand)

        [Serializable]
        public class ObjectDraggingSettings
        {
            public bool enabled = false;

            public bool homePoseSnapping = false;
            public float homePoseSnappingDistance = 0.1f; // in meters

            public bool constraintTransX = false;
            public bool constraintTransY = false;
            public bool constraintTransZ = false;

            public bool constraintRotX = false;
            public bool constraintRotY = false;
            public bool constraintRotZ = false;

            public bool constraintScaleX = false;
            public bool constraintScaleY = false;
            public bool constraintScaleZ = false;
        }

        /// <summary>
        /// Additional settings for dragging the object.
        /// </summary>
        public ObjectDraggingSettings objectDraggingSettings;

        // material settings - negative values will take model default value

        public float metallic = -1; 
        public float smoothness = -1; 
        public float emissive = -1;
        public bool castShadow = true; 
        public bool receiveShadow = true;
        public bool useNormals = true;

        /// <summary>
        /// Maximum triangle budget allowed to be rendered at any instance in time while traversing,
        /// raise to gain richer object but depending on device and content, exceeding might slow
        /// down the performance.
        /// </summary>
        public int maxTriRenderBudget;

        /// <summary>
        /// Target error in pixels on projected screen to allow to be missing in current rendering, 0 (lossless, but waste of bandwith) to 5 pix (ok for
        /// fast enough moving objects) recommended, lower values causes richer objects, but requires also more download bandwidth
        /// since more details need to be loded compared to using a higher value.
        /// </summary>
        public float error = 2.5f;
        public float errorNearPlane = 0.01f;

        public int mipMapCount = 1;

        public bool asyncUpload;

        public int maxPending = 1;

        public bool onlyShadow = false;
        public bool useTangents = false;
        public bool interleaved = false;

        public int asyncUploadSliceSizeKBs = 1024;
        public bool asyncUploadAutoCalibrate = true;
        public float asyncUploadAutoCalibrateIntervalSec = 3.0f;

        /// <summary>
        /// If not NaN and below 1 the execess of cache usage will be freed.
        /// </summary>
        public float forceFreeCachePercentage = 0.8f;

        public int debugVerbose;

        public bool debugInsertAllRoots = false;

        public bool internalFrustumCulling = true;
        public float internalFrustumCullingScale = 2;

        public bool ignoreErrorMetric = false;
        public bool useFloatUVs = false;

        public bool enableHybridUpload;

        public bool cutIn = false;
        public bool cutOut = false;

        // see https://docs.unity3d.com/ScriptReference/LayerMask.NameToLayer.html
        public string layer = "";
    }

    public class RalbeTorNexusObjectLoader : MonoBehaviour
    {
        private bool licensed = false;

        private string moduleVersion = "1.7.5";

        public string licenseID = "";

        public string licenseKey = "";

        private string moduleKey = "MODULE_KEY_PLACEHOLDER";

        // internal use
        private string moduleName = "RalbeTorNexus";

        /// <summary>
        /// Either insert an url or set jsonString otherwhise no RalbeTorNexus object gets loaded by this loader.
        /// </summary>
        public string jsonUrl = "https://content.example/data/nxs/samples/scene.json";
        private string jsonUrlMissingString = "Galdatec.RalbeTorNexus: Error, json url missing";

        public string jsonAuthString = "";

        /// <summary>
        /// Can be used to apply a authorization header to all json and data downloads.
        /// Note this setting can be overridden for each single content by settings
        /// it in its url subsettings.
        /// </summary>
        public string dataAuthString = "";

        private int originalBaseObjectId = -1;

        /// <summary>
        /// if this string is not empty its value will be set in any rendercomponent as shader render type for DrawMeshInstancedIndirect rendering.
        /// </summary>
        public string replacementShaderRenderType = "Intersection";

        /// <summary>
        /// If not emtpy, instead of loading the cache from host memory, image content
        /// will be send via http requests to an url with path diskCachePath.
        /// The following additional characters are appended to the path:
        /// fb = frame buffer (pixel data), dx = directx vertex buffer (vertices), 
        /// dc= direct compute triangle buffer (triangle indices). 
        /// </summary>
        public string diskCachePath = "";

        public bool useSignature = true;

        public bool useComputeShaders = true;

        public bool cacheIndex = true;

        /// <summary>
        /// If true, each RalbeTorNexusObject will call Resources.UnloadUnusedAssets() on destroy, if false, instead only RalbeTorNexusObjectLoader will call it.
        /// </summary>
        [Tooltip("If true, each RalbeTorNexusObject will call Resources.UnloadUnsuedAssets() on destroy, if false, instead only RalbeTorNexusObjectLoader will call it.")]
        public bool deepCleanUp = true;

        /// <summary>
        /// nexus objects
        /// </summary>
        private List<GameObject> nexusObjects = new List<GameObject>();

        // event attributes
        public GameObjectEvent onLoaded = new GameObjectEvent();

        public GameObjectEvent onToBeDestroyed = new GameObjectEvent();

        public AllLoadedEvent onAllLoaded = new AllLoadedEvent();

        public RalbeTorNexusObjectsTraverserEvent onTraverserRunning = new RalbeTorNexusObjectsTraverserEvent();

        public RalbeTorNexusObjectsTraverserEvent onTraverserStopping = new RalbeTorNexusObjectsTraverserEvent();

        /// <summary>
        /// GPU memory usage limit, in percent of available gpu memory - provided by system as is
        /// </summary>
        [Tooltip("Note, for WebGL build you could use a value > 1.0 at you own risk")]
        [Range(0.05f, 9.5f)]
        public float gpuMemoryPercentageLimit = 0.5f;

        [Tooltip("Check for clean up of GPU memory every x Seconds (when triggered by any RalbeTorNexusObject, should be between 2.0 and 5.0)")]
        [Range(2.0f, 5.0f)]
        public float cleanUpGPUIntervalSec = 5;

        /// <summary>
        /// 0 -> all parallel, 1 -> only one at a time, 2 -> 2 parallel, etc.
        /// </summary>
        [Tooltip("0 -> all parallel, 1 -> only one at a time, 2 -> 2 parallel, etc.")]
        public int parallelLoading = 20;
        private bool useTraverser = true;

        /// <summary>
        /// Camera to be used for cut update, if not set before OnEnable(), Camera.main will be used
        /// </summary>
        [Tooltip("Camera to be used for cut update, if not set before OnEnable(), Camera.main will be used")]
        public Camera cutUpdateCamera;

        public void SetInternalFrustumCulling(bool onOff)
        {
            foreach (GameObject g in nexusObjects)
            {
                RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();
                nxo.SetInternalFrustumCulling(onOff);
            }
        }

        public void SetCutUpdate(bool onOff)
        {
            Debug.LogError("RalbeTorNexusObjectLoader: ERROR - SetCutUpdate(bool onOff) is deprecated and not supported any more");
        }

        public void SetRequestNodes(bool onOff)
        {
            foreach (GameObject g in nexusObjects)
            {
                RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();
                nxo.SetRequestNodes(onOff);
            }
        }

        public bool IsRunning()
        {
            return (jsonLoaded && allNxsObjectsReady);
        }

        public void ShutDown()
        {
            // Null entries are skipped because objects may already have been destroyed elsewhere.
            foreach (GameObject g in nexusObjects)
                if (null != g)
                {
                    RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();
                    nxo.Close(deepCleanUp);
                    Destroy(g);
                }
            jsonLoaded = false;
            // Restoring the id captured in Awake makes a later reload assign the same object ids
            // again.
            baseObjectId = originalBaseObjectId;
            nexusObjects.Clear();

            // When deepCleanUp is on each object unloads assets itself on close, so the loader
            // only does it once here when it is off.
            if (!deepCleanUp)
            {
                Debug.Log("RalbeTorNexusObjectLoader: INFO -> cleaning up Resources.UnloadUnusedAssets()");

                Resources.UnloadUnusedAssets();
            }
        }

        public void RemoveNexusObject(GameObject g)
        {
            if (null != g)
            {
                if (nexusObjects.Contains(g))
                {
                    RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();

                    nexusObjects.Remove(g);

                    RalbeTorNexusObjectConfig removeEntry = null;

                    foreach (var r in noc.nexusObjectConfigs)
                    {
                        // A config matches when the derived name equals the game object name: the
                        // object's gameObjectName if set, otherwise the url file name plus
                        // "_onlyShadow" for shadow-only entries; when several match, the last one
                        // is removed.
                        if ((nxo.gameObjectName != "" ? nxo.gameObjectName : Path.GetFileNameWithoutExtension(r.url) + (r.onlyShadow ? "_onlyShadow" : "")) == g.name)
                            removeEntry = r;
                    }
                    if (removeEntry != null)
                        noc.nexusObjectConfigs.Remove(removeEntry);

                    if (nxo.debugVerbose == 1) {
                        Debug.LogWarning("RalbeTorNexusObjectLoader.RemoveNexusObject() is deprecated");
                    }

                    nxo.Close(true);
                    Destroy(g);

                    // Removing a config can make the remaining count equal the number already
                    // added to the traverser, which then starts it as if the last object had just
                    // loaded.
                    if (noc.nexusObjectConfigs.Count == nost.GetCurrentNumNexusObjects())
                        StartNexusObjectsTraverser();
                }
            }
        }

        private void StartNexusObjectsTraverser()
        {       
            allNxsObjectsReady = true;
            if (useTraverser)
            {
                nost.SetRunning(true);

                onTraverserRunning.Invoke(nost);
            }

            onAllLoaded.Invoke(nexusObjects);
        }

        public int GetTotalPendingOfAllNexusObjects()
        {
            int res = 0;
            if (!jsonLoaded)
                return res;
            foreach (GameObject g in nexusObjects)
            {
                RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();
                res += nxo.GetNumPending();
            }

            return res;
        }

        public float GetMaximumLastErrorOfAllNexusObjects()
        {
            float res = 0.0f;
            if (!jsonLoaded)
                return res;
            foreach (GameObject g in nexusObjects)
            {
                RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();
                res = Mathf.Max(nxo.GetLastError(), res);
            }

            return res;
        }

        /// <summary>
        /// In pixels (measure on render target projected to screen in camera frustum)
        /// </summary>
        /// <returns></returns>
        public float GetAverageErrorOfAllNexusObjects()
        {
            float res = 0.0f;

            if (!jsonLoaded)
                return res;

            uint num = 0;
            foreach (GameObject g in nexusObjects)
            {
                RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();

                // Only objects that rendered at least one triangle count toward the average, so
                // idle objects do not pull it toward zero; with none rendered the result is 0.
                if (nxo.rendered > 0)
                {
                    res += nxo.averageError;
                    num++;
                }
            }

            if (num > 0)
                res /= (float)num;

            return res;
        }

        /// <summary>
        /// In pixels, currently set target error (measure on render target projected to screen in camera frustum) - might vary due to adaptive asset streaming
        /// </summary>
        /// <returns>Current target error</returns>
        public float GetAverageTargetErrorOfAllNexusObjects()
        {
            float res = 0.0f;
            if (!jsonLoaded)
                return res;
            uint num = 0;
            foreach (GameObject g in nexusObjects)
            {
                RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();

                res += nxo.targetError;
                num++;
            }

            if (num > 0)
                res /= (float)num;

            return res;
        }

        public uint GetSummedTrianglesRenderedOfAllNexusObjects()
        {
            uint res = 0;

            if (!jsonLoaded)
                return 0;

            foreach (GameObject g in nexusObjects)
            {
                RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();
 
                res += (uint)nxo.rendered;
            }

            return res;
        }

        public uint GetSummedTargetTriangleBugdetOfAllNexusObjects()
        {
            uint res = 0;

            if (!jsonLoaded)
                return 0;

            foreach (var g in nexusObjects)
            {
                RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();

                res += (uint)nxo.renderBudget;
            }
            return res;
        }

        public uint GetSummedCacheMbytesOfAllNexusObjects()
        {
            uint res = 0;

            if (!jsonLoaded)
                return 0;

            foreach (var g in nexusObjects)
            {
                RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();

                // Integer division truncates each object separately, so objects under 1 MB add
                // nothing to the sum.
                res += (uint)(nxo.totalBytesUsed / 1024 / 1024);
            }

            return res;
        }

        public uint GetSummedMaxCacheMbytesOfAllNexusObjects()
        {
            uint res = 0;

            if (!jsonLoaded)
                return 0;

            foreach (GameObject g in nexusObjects)
            {
                RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();

                res += (uint)(nxo.maxCacheSizeBytes / 1024 / 1024);
            }

            return res;
        }

        public List<GameObject> GetNexusObjects()
        {
            return nexusObjects;
        }

        public void Initialize()
        {
            if (licensed) {
                StartLoading();
            }
            else
            {
                // Both licence fields must be non-empty to start the check; loading only begins
                // from the callback after a successful result; a refusal reports all (none) loaded.
                if ("" != licenseID && "" != licenseKey)
                {
                    StartCoroutine(RalbeTorLicenseCheck.CheckLicense(licenseID, licenseKey, moduleKey, moduleName, (result) =>
                    {
                        if (result)
                        {
                            licensed = true;
                            Debug.Log("RalbeTorNexus version: " + moduleVersion);
                            StartLoading();
                        }
                        else
                        {
                            Debug.LogError("License check failed");
                            onAllLoaded.Invoke(nexusObjects);
                        }
                    }));
                }
                else
                {
                    Debug.Log("License check failed: no license ID or key");
                    onAllLoaded.Invoke(nexusObjects);
                }
            }
        }

        public string GetModuleVersion()
        {
            return moduleVersion;
        }

        public bool IsLicensed()
        {
            return licensed;
        }

        void StartLoading()
        {
            if ("" != jsonUrl)
                StartCoroutine(CreateNexusObjects(jsonUrl));
            else
                Debug.LogError(jsonUrlMissingString);
        }

        public int baseObjectId;

        private int nocId = 0; // for parallel loading, we need to keep track of the index of the next to create nexus object until all are created and loaded
        private readonly object nocIdLock = new object(); // lock for nxoId counter used for parallel loading

        IEnumerator CreateNexusObjects(string jsonUrl)
        {
            using (UnityWebRequest webRequest = UnityWebRequest.Get(jsonUrl))
            {
                if ("" != jsonAuthString)
                    webRequest.SetRequestHeader("AUTHORIZATION", jsonAuthString);
                yield return webRequest.SendWebRequest();
                if (webRequest.result != UnityWebRequest.Result.Success)
                    Debug.LogError(jsonUrl + " " + webRequest.error);
                else
                {
                    noc = JsonUtility.FromJson<RalbeTorNexusConfigContainer>(webRequest.downloadHandler.text);
                    // A zero maxCacheSizeByte in the json means "use the local limit"; any other
                    // value is capped by the limit derived from gpuMemoryPercentageLimit, so the
                    // json can only lower the budget, never raise it.
                    noc.nexusLoadBalancingConfig.maxCacheSizeByte = noc.nexusLoadBalancingConfig.maxCacheSizeByte == 0 ? systemGraphicsMemorySize : Math.Min(noc.nexusLoadBalancingConfig.maxCacheSizeByte, systemGraphicsMemorySize);
                    nost.SetLoadBalancingConfigConfig(noc.nexusLoadBalancingConfig);

                    if (0 == parallelLoading)
                    {
                        foreach (var j in noc.nexusObjectConfigs)
                        {
                            StartCoroutine(CreateNexusObject(j, j.url));
                        }
                    }
                    else
                    {
                        lock (nocIdLock)
                        {
                            nocId = 0;
                            // The first batch is indices 0 up to parallelLoading or the list
                            // length, whichever is smaller; with 5 configs and parallelLoading 2,
                            // objects 0 and 1 start here and nocId ends at 2.
                            int nxoIdEnd = Mathf.Min(nocId + parallelLoading, noc.nexusObjectConfigs.Count);
				            for (int nxoId = nocId; nxoId < nxoIdEnd; nxoId++)
				            {
					            var j = noc.nexusObjectConfigs[nxoId];
					            nocId++;
					            StartCoroutine(CreateNexusObject(j, j.url));
				            }
                        }
                    }

                    // Set as soon as creation has started, not when objects finish loading;
                    // IsRunning additionally requires allNxsObjectsReady.
                    jsonLoaded = true;
                }
            }
        }

        private void NexusObjectLoaded(GameObject g)
        {
            onLoaded.Invoke(g);

            lock (nocIdLock)
            {
                int numAdded = nost.AddRalbeTorNexusObject(g.GetComponent<RalbeTorNexusObject>());
                // Completion is detected by the count of objects added to the traverser matching
                // the config list, so the traverser starts exactly once, when the last object
                // reports loaded.
                if (noc.nexusObjectConfigs.Count == numAdded)
                    StartNexusObjectsTraverser();
                else if (0 != parallelLoading && numAdded == nocId)
                {
                // The next batch starts only when every object started so far has been added to
                // the traverser (numAdded equals nocId), so loading proceeds in waves of at most
                // parallelLoading; with 5 configs and batches of 2 the waves are 0-1, 2-3, then 4.
                int nxoIdEnd = Mathf.Min(nocId + parallelLoading, noc.nexusObjectConfigs.Count);
				for (int nxoId = nocId; nxoId < nxoIdEnd; nxoId++)
				{
					var j = noc.nexusObjectConfigs[nxoId];
					nocId++;
					StartCoroutine(CreateNexusObject(j, j.url));
				}
                }
            }
        }

        private void NexusObjectToBeDestroyed(GameObject g)
        {
            onToBeDestroyed.Invoke(g);
        }
    
        private bool allNxsObjectsReady = false;
        IEnumerator CreateNexusObject(RalbeTorNexusObjectConfig j, string url)
        {
            GameObject g = new GameObject("NexusObject");

            // The object stays inactive until all fields below are set, so its component sees a
            // complete configuration when it is activated at the end.
            g.SetActive(false);

            RalbeTorNexusObject nxo = g.AddComponent<RalbeTorNexusObject>();

            // A positive z scale takes the current placement path: the node gets a fixed 180
            // degree turn and a z mirror, while the config transform goes on the game object,
            // which is parented first so position and rotation are set in world space.
            if (j.scale.z > 0)
            {
                nxo.nodePosition = new Vector3(0, 0, 0);
                nxo.nodeRotation = new Vector3(0.0f, 180.0f, 0.0f);
                nxo.nodeScale = new Vector3(1, 1, -1);

                g.transform.parent = gameObject.transform;

                g.transform.position = j.position;
                g.transform.eulerAngles = j.rotation;
                g.transform.localScale = j.scale;
            }
            else
            {
                // backward compability to RalbeTorNexus v1.4 and earlier
                if (j.debugVerbose == 1) {
                    Debug.LogWarning("RalbeTorNexusObjectLoader: negative scale on z is legacy for " + j.url);
                }
                nxo.nodePosition = j.position;
                nxo.nodeRotation = j.rotation;
                nxo.nodeScale = j.scale;

                g.transform.position = new Vector3(0, 0, 0);
                g.transform.eulerAngles = new Vector3(0.0f, 0.0f, 0.0f);
                g.transform.localScale = new Vector3(1, 1, 1);
                g.transform.parent = gameObject.transform;
            }

            nxo.Initialize(this);

            nxo.onLoaded.AddListener(NexusObjectLoaded);
            nxo.onToBeDestroyed.AddListener(NexusObjectToBeDestroyed);

            nxo.cacheHeader = j.cacheHeader;
            nxo.cacheIndex = cacheIndex;

            nxo.debugVerbose = j.debugVerbose;

            nxo.forceFreeCachePercentage = j.forceFreeCachePercentage;

            // frustum culling
            nxo.internalFrustumCulling = j.internalFrustumCulling;
            nxo.internalFrustumCullingScale = j.internalFrustumCullingScale;

            // config
            if (baseObjectId != 0)
            {
                nxo.objectId = baseObjectId;
                baseObjectId++;
                nxo.replacementShaderRenderType = replacementShaderRenderType;
            }
            else
            {
                nxo.objectId = 0;
                nxo.replacementShaderRenderType = "";
            }
             
            nxo.url = j.url;
            nxo.urlSpecular = j.urlSecondary;
            nxo.urlTextureRes = j.urlTextureRes;

            bool urp = GraphicsSettings.currentRenderPipeline != null;
            nxo.shaderName = urp ? j.shader_urp : j.shader;
            // An empty shader name falls back to the default lit shader of the active pipeline,
            // URP when a render pipeline asset is set, otherwise the built-in Standard shader.
            nxo.shaderName = nxo.shaderName == "" ? (urp ? "Universal Render Pipeline/Lit" : "Standard") : nxo.shaderName;
            nxo.guuid = j.guuid;

            nxo.metallic = j.metallic;
            nxo.smoothness = j.smoothness;
            nxo.emissive = j.emissive;

            // A null or empty authString falls back to the loader-wide string.
            nxo.authString = string.IsNullOrEmpty(j.authString) ? dataAuthString : j.authString;
            nxo.useSignature = useSignature;

            nxo.targetError = j.error;
            nxo.errorNearPlane = j.errorNearPlane;
            nxo.ignoreErrorMetric = j.ignoreErrorMetric;

            nxo.castShadow = j.castShadow;
            nxo.receiveShadow = j.receiveShadow;

            nxo.onlyShadow = j.onlyShadow;

            nxo.useNormals = j.useNormals;
            nxo.useTangents = j.useTangents;

            nxo.interleaved = j.interleaved;

            if (useTraverser)
                nxo.maxCacheSizeBytes = 0; // can be set to 0 initially, will be set by traverser
            else
            {
                Debug.Log("RalbeTorNexusObjectLoader: using " + (systemGraphicsMemorySize / 1024 / 1024) + " MByte for " + Path.GetFileNameWithoutExtension(j.url));
                nxo.maxCacheSizeBytes = systemGraphicsMemorySize;
            }
            nxo.renderBudget = j.maxTriRenderBudget;
            nxo.maxPending = j.maxPending;

            nxo.diskCachePath = diskCachePath;

            nxo.objectDraggingSettings = j.objectDraggingSettings;

            // Async upload and mip maps from the config are used only when compute shaders are
            // both supported and enabled; otherwise they are forced off and to a single level.
            if (SystemInfo.supportsComputeShaders && useComputeShaders)
            {
                nxo.asyncUpload = j.asyncUpload;
                nxo.mipMapCount = j.mipMapCount;
            }
            else
            {
                nxo.asyncUpload = false;
                nxo.mipMapCount = 1; // gen. mipmap is not supported by compute shader
            }

            nxo.asyncUploadSliceSizeKBs = j.asyncUploadSliceSizeKBs;
            nxo.asyncUploadAutoCalibrate = j.asyncUploadAutoCalibrate;

            nxo.asyncUploadAutoCalibrateIntervalSec = j.asyncUploadAutoCalibrateIntervalSec;

            nxo.useFloatUVs = j.useFloatUVs;
            nxo.debugInsertAllRoots = j.debugInsertAllRoots;

            // Set from the list count before this object is added below, so only the first object
            // created after an empty list gets true.
            nxo.isMaster = 0 == nexusObjects.Count; // first object is always master for the shared traverser

            nxo.enableHybridUpload = j.enableHybridUpload;

            nxo.cutIn = j.cutIn;
            nxo.cutOut = j.cutOut;

            nxo.layer = j.layer;

            nxo.gameObjectName = j.name;

            nexusObjects.Add(g);

            nxo.cam = cutUpdateCamera;

            g.SetActive(true);

            yield return null;
        }

        public bool allReady()
        {
            return allNxsObjectsReady;
        }

        private bool jsonLoaded = false;

        private RalbeTorNexusConfigContainer noc;

        RalbeTorNexusObjectsTraverser nost; // reference to traverser

        void Awake()
        {
            originalBaseObjectId = baseObjectId;

            licensed = false;
        }

        ulong systemGraphicsMemorySize = 0;

        public void OnEnable()
        {
            allNxsObjectsReady = false;

            // The percentage is applied to the reported MB figure first, then the product is
            // truncated to whole MB and scaled to bytes; for 4096 MB and 0.5 this gives 2048 *
            // 1024 * 1024 bytes.
            systemGraphicsMemorySize = (ulong)(gpuMemoryPercentageLimit * SystemInfo.graphicsMemorySize) * 1024 * 1024;

            nost = gameObject.AddComponent<RalbeTorNexusObjectsTraverser>();
            nost.nol = this;

            // A loader that is still running keeps its loaded content instead of reloading.
            if (!IsRunning())
                Initialize();

            // Runs after Initialize, so objects created later in coroutines pick up this camera;
            // the fallback applies only when nothing was assigned before enabling.
            if (null == cutUpdateCamera)
            {
                Debug.LogWarning("RalbeTorNexusObjectLoader: WARNING cutUpdateCamera == null -> using Camera.main");
                cutUpdateCamera = Camera.main;
            }

            StartCoroutine(CleanUpGPUMemory());
        }

        public void OnDisable()
        {
            if (IsRunning())
                ShutDown();

            // Stops loading and cleanup coroutines before the traverser is destroyed, so none of
            // them touches it afterwards.
            StopAllCoroutines();

            onTraverserStopping.Invoke(nost);

            Destroy(nost);
            nost = null; // release the traverser reference so on/off/on cycles start with a fresh traverser
        }

        private bool needCleanupGPU = false;
        public void TriggerCleanUpGpu()
        {
            needCleanupGPU = true;
        }

        IEnumerator CleanUpGPUMemory()
        {
            while (true)
            {
                // Requests are coalesced: any number of triggers between checks cause one unload,
                // at most once per cleanUpGPUIntervalSec.
                if (needCleanupGPU)
                {
                    Debug.Log("RalbeTorNexusObjectLoader::CleanUpGPUMemory using Resources.UnloadUnusedAssets(): " + (int)(Time.time));
                    Resources.UnloadUnusedAssets();
                    foreach (GameObject g in nexusObjects)
                    {
                        RalbeTorNexusObject nxo = g.GetComponent<RalbeTorNexusObject>();
                        // Pending deleted sizes are reset after the unload, since that memory
                        // counts as released from here on.
                        nxo.nexusCache.pendingDeletedSize = 0;
                    }
                    needCleanupGPU = false;
                }

                yield return new WaitForSeconds(cleanUpGPUIntervalSec);
            }
        }

        // management classes
        public class GameObjectEvent : UnityEvent<GameObject> { }

        public class AllLoadedEvent : UnityEvent<List<GameObject>> { }

        public class RalbeTorNexusObjectsTraverserEvent : UnityEvent<RalbeTorNexusObjectsTraverser> { } // dynamic event class
    }
}
