/*
 * Drives a GLoDRuntime and a PVSRuntime that sit on the same GameObject as this single manager.
 * TryLoad reads the active scene description, sets the GPU memory and triangle budgets, builds the
 * model and PVS URLs with the database auth string, enables the runtimes and awaits Initialize. It
 * calls the caller back either right away or once onLoaded fires. Clear reverses this: it
 * deregisters raycast objects, turns PVS off and cleans up the runtime, calling back after
 * onCleanup. OnLoadedEvent runs on every load: it restores the double-sided and async-upload modes
 * saved in PlayerPrefs, adds components and raycast registration to each model, and applies
 * per-patch material overrides. Update polls pvsRuntime.running and raises an event each time it
 * changes.
 */
using TelneMex;
using Galdatec.RalbeTorNexus;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using static IxsaRa.GLoD.GLoDRuntime;

namespace IxsaRa.Core
{
    public class GLoDLoaderManager : MonoBehaviour
    {
        public static GLoDLoaderManager instance { get; private set; }
        public IxsaRa.GLoD.GLoDRuntime glodRuntime;
        public IxsaRa.PVS.PVSRuntime pvsRuntime;
        /// <summary>
        /// Upper limit for triangle budgets taken from the scene settings, and the default budget
        /// for Desktop and unlisted devices when nothing is saved.
        /// </summary>
        public uint maxTriangleBudget = 100000000;
        public UnityEvent<bool> pvsRuntimeRunningChangedEvent = new UnityEvent<bool>();
        
        /// <summary>
        /// Value of pvsRuntime.running seen in the previous Update, used to spot changes.
        /// </summary>
        private bool pvsRuntimeState_LF = false;
        public UnityEvent glodRuntimeInitializedEvent = new UnityEvent();
        /// <summary>
        /// Mirrors the last value passed to SetInterleavedAsyncMode; it stays false until that
        /// method runs, which OnLoadedEvent does when a saved preference exists.
        /// </summary>
        private bool interleavedAsyncMode = false;
        /// <summary>
        /// Set at the end of the Initialize path in TryLoad and reset at the start of Clear.
        /// </summary>
        public bool glodRuntimeInitialized = false;
        public UnityEvent GLoDRuntimeStartedEvent = new UnityEvent();

        void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
            }
            else
            {
                instance = this;
            }

            // Fields left empty in the inspector fall back to components on this GameObject.
            if (glodRuntime == null)
            {
                glodRuntime = GetComponent<IxsaRa.GLoD.GLoDRuntime>();
            }

            if (pvsRuntime == null)
            {
                pvsRuntime = GetComponent<IxsaRa.PVS.PVSRuntime>();
            }

            glodRuntime.licenseID = "YOUR_GLOD_LICENSE_ID";
            glodRuntime.licenseKey = "YOUR_GLOD_LICENSE_KEY";

            // Subscribes and then applies the current path at once, so both runtimes have cache
            // folders before any change event arrives.
            DataCacheManager.instance.diskCachePathChangedEvent.AddListener(OnDiskCachePathChanged);
            OnDiskCachePathChanged(DataCacheManager.instance.diskCachePath);

            // Added once here, so OnLoadedEvent runs for every load the runtime reports, not only
            // the first.
            glodRuntime.onLoaded.AddListener(this.OnLoadedEvent);
        }

        private void Update()
        {
            // Fires only on transitions: going from false to true sends true once, and further
            // frames with running still true send nothing.
            if (pvsRuntime.running && pvsRuntimeState_LF == false)
            {
                pvsRuntimeRunningChangedEvent.Invoke(true);
            }
            else if (pvsRuntime.running == false && pvsRuntimeState_LF == true)
            {
                pvsRuntimeRunningChangedEvent.Invoke(false);
            }

            pvsRuntimeState_LF = pvsRuntime.running;

        }

        public void Clear(System.Action callback = null)
        {
            glodRuntimeInitialized = false;

            // GLoD objects are deregistered recursively before Cleanup runs, so their children's
            // lookup IDs are freed too.
            if (CameraRaycastObjectRegistration.instance != null)
            {
                foreach (IxsaRa.GLoD.GLoDObject gLoDObject in glodRuntime.GetGLoDObjects())
                {
                    CameraRaycastObjectRegistration.instance.DeregisterObject(gLoDObject.gameObject);
                }
            }

            if (pvsRuntime.enabled == true) 
            {
                pvsRuntime.enabled = false;
            }
            // Clearing the URL and auth string stops a later TryLoad for a scene without PVS from
            // reusing the old values, since TryLoad sets them only when a PVS URL exists.
            pvsRuntime.pvsUrl = "";
            pvsRuntime.pvsUrlAuthString = "";

            // While the runtime is running the callback waits for onCleanup; otherwise there is
            // nothing to clean up and it runs straight away.
            if (glodRuntime.IsRunning())
            {
                if (callback != null)
                {
                    OnCleanupCallbackWrapper(glodRuntime.onCleanup, callback);
                }

                glodRuntime.enabled = false;
                glodRuntime.Cleanup();
            }
            else
            {
                if (callback != null)
                {
                    callback();
                }
            }
        }

        private void OnCleanupCallbackWrapper(IxsaRa.GLoD.GLoDRuntime.GameObjectEvent onCleanup, System.Action callback)
        {
            // Declared as null first so the lambda can refer to itself and remove itself after its
            // first call, which makes it a one-shot listener.
            UnityAction<GameObject> wrappedCallback = null;
            wrappedCallback = (x) =>
            {
                callback();
                onCleanup.RemoveListener(wrappedCallback);
            };
            onCleanup.AddListener(wrappedCallback);
        }

        public async Task TryLoad(System.Action callback = null)
        {
            // Budgets are applied before Initialize so the runtime starts with the limits of the
            // active scene and device.
            ApplyGPUBudget();
            ApplyInitialTriangleBudget();

            RalbetorLoaderSettings ralbetorLoaderSettings = SceneManager.instance.GetActiveSceneDescription().ralbetorLoaderSettings;
            // A null, empty or whitespace model URL means the scene has no models, which decides
            // both the PVS setup and how the callback is handled.
            bool hasModels = !string.IsNullOrWhiteSpace(ralbetorLoaderSettings.url);
            
            PVSSettings pvsSettings = SceneManager.instance.GetActiveSceneDescription().pvsSettings;
            // Relative PVS paths are resolved under the scene's folder: with base URL B, scene id
            // 7 and pvsUrl "v.pvs" this gives "B/scenes/7/v.pvs"; an empty pvsUrl gives an empty
            // string.
            string url = pvsSettings.pvsUrl != "" ? UserManager.instance.database.GetBaseUrl() + "/scenes/" + SceneManager.instance.GetActiveSceneDescription().id + "/" + pvsSettings.pvsUrl : "";

            // PVS is turned on only when there is both a PVS URL and models, and it culls for the
            // first camera of the local viewing setup.
            if (!string.IsNullOrWhiteSpace(url) && hasModels)
            {
                pvsRuntime.m_cam = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).GetComponent<Camera>();
                pvsRuntime.pvsUrl = url;
                // The cast throws InvalidCastException if the database is not an
                // AuthorizedDatabaseAccess, so TryLoad expects an authorized database.
                pvsRuntime.pvsUrlAuthString = ((IxsaRa.Database.AuthorizedDatabaseAccess)UserManager.instance.database).GetAuthString();
                pvsRuntime.enabled = true;
            }

            if (hasModels)
            {
                glodRuntime.url = UserManager.instance.database.GetBaseUrl() + "/scenes/" + SceneManager.instance.GetActiveSceneDescription().id + "/" + ralbetorLoaderSettings.url;
                glodRuntime.jsonAuthString = ((IxsaRa.Database.AuthorizedDatabaseAccess)UserManager.instance.database).GetAuthString();
                glodRuntime.dataAuthString = "";
            }
            else 
            {
                // With no models the URL is emptied while the JSON auth string is still set.
                glodRuntime.url = "";
                glodRuntime.jsonAuthString = ((IxsaRa.Database.AuthorizedDatabaseAccess)UserManager.instance.database).GetAuthString();
                glodRuntime.dataAuthString = "";
            }

            IxsaRa.ViewingSetupModule.ViewingSetup currentViewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();

            bool stereo = false;
            // Only the Stereo device type turns on stereo here; Quest and FeelIt start the runtime
            // in mono.
            if (currentViewingSetup.deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.Stereo) 
            {
                stereo = true;
            }

            glodRuntime.enabled = true;

            Camera camera = currentViewingSetup.GetCameraGO(0).GetComponent<Camera>();
            // A runtime that is already running skips Initialize, so the callback runs right away
            // and glodRuntimeInitializedEvent is not raised again.
            if (glodRuntime.IsRunning())
            {
                if (callback != null)
                {
                    callback();
                }
            }
            else
            {
                await glodRuntime.Initialize(camera, stereo);

                // With models, the callback waits for onLoaded; without models, or with the licence
                // refused (the runtime did not start), nothing will load, so it runs right away.
                if (hasModels && glodRuntime.IsRunning())
                {
                    if (callback != null)
                    {
                        OnLoadedCallbackWrapper(glodRuntime.onLoaded, callback);
                    }
                }
                else
                {
                    if (callback != null)
                    {
                        callback();
                    }
                }

                // Set only after the callback has been either attached or run.
                glodRuntimeInitialized = true;

                glodRuntimeInitializedEvent.Invoke();

            }
        }

        private void OnLoadedCallbackWrapper(IxsaRa.GLoD.GLoDRuntime.LoadedEvent onLoaded, System.Action callback)
        {
            // The same one-shot pattern as OnCleanupCallbackWrapper: the listener removes itself
            // after the first onLoaded.
            UnityAction<List<IxsaRa.GLoD.GLoDObject>> wrappedCallback = null;
            wrappedCallback = (x) =>
            {
                callback?.Invoke();
                onLoaded.RemoveListener(wrappedCallback);
            };
            onLoaded.AddListener(wrappedCallback);
        }

        private void OnDiskCachePathChanged(string diskCachePath) 
        {
            // Each runtime gets its own subfolder, for example "/data/cache" becomes
            // "/data/cache/tri/" and "/data/cache/pvs/" on a Unix-like path.
            glodRuntime.diskCachePath = Path.Combine(diskCachePath, "tri/");
            pvsRuntime.diskCachePath = Path.Combine(diskCachePath, "pvs/");
        }

        private void ApplyGPUBudget()
        {
            MemoryUsageSettings memorySettings = SceneManager.instance.GetActiveSceneDescription().memoryUsageSettings;
            // 0.5 is used for device types without their own setting, such as WebGL; Quest, FeelIt
            // and Stereo all share the Quest limit.
            float gpuMemoryBudget = 0.5f;
            IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType deviceType = UserManager.instance.GetLocalUser().GetDeviceType();

            if (deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.Desktop)
            {
                gpuMemoryBudget = memorySettings.gpuMemoryPercentageLimit_GLoD_Desktop;
            }
            else if (deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.Quest || deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.FeelIt || deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.Stereo)
            {
                gpuMemoryBudget = memorySettings.gpuMemoryPercentageLimit_GLoD_Quest;
            }
            else if (deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.Android) 
            {
                gpuMemoryBudget = memorySettings.gpuMemoryPercentageLimit_GLoD_Android;
            }

            glodRuntime.SetMemoryBudget(gpuMemoryBudget);

            // SystemInfo.graphicsMemorySize is in megabytes, so the log pairs the budget value
            // with the device's total graphics memory.
            Debug.Log("Apply GPU Memory Budget Limit: " + gpuMemoryBudget + " of " + SystemInfo.graphicsMemorySize); 
        }

        /// <summary>
        /// Picks the budget in this order: a positive scene value for the device, capped at
        /// maxTriangleBudget and not saved; then the budget saved in PlayerPrefs; then a default,
        /// which is saved. For example, a Quest scene value of 200000000 is capped to 100000000,
        /// and a Quest with no scene value and nothing saved gets 1000000.
        /// </summary>
        private void ApplyInitialTriangleBudget()
        {
            TriangleBudgetSettings triangleBudget = SceneManager.instance.GetActiveSceneDescription().triangleBudgetSettings;
            IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType deviceType = UserManager.instance.GetLocalUser().GetDeviceType();

            if (deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.Desktop)
            {
                if (triangleBudget.triangleBudget_Desktop > 0)
                {
                    // Scene budgets are not saved, so a user's own saved budget is left in place
                    // for scenes that don't set one.
                    SetTriangleBudget((uint)Mathf.Min(triangleBudget.triangleBudget_Desktop, maxTriangleBudget), false);
                }
                else if (PlayerPrefs.HasKey("GLoDTriangleBudget"))
                {
                    SetTriangleBudget((uint)PlayerPrefs.GetInt("GLoDTriangleBudget"), true);
                }
                else 
                {
                    SetTriangleBudget(maxTriangleBudget, true);
                }
            }
            else if(deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.Quest || 
                    deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.FeelIt || 
                    deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.Stereo)
            {
                if (triangleBudget.triangleBudget_Quest > 0)
                {
                    SetTriangleBudget((uint)Mathf.Min(triangleBudget.triangleBudget_Quest, maxTriangleBudget), false);
                }
                else if (PlayerPrefs.HasKey("GLoDTriangleBudget"))
                {
                    SetTriangleBudget((uint)PlayerPrefs.GetInt("GLoDTriangleBudget"), true);
                }else
                {
                    SetTriangleBudget(1000000, true);
                }
            }
            else if (deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.Android)
            {
                if (triangleBudget.triangleBudget_Mobile > 0)
                {
                    SetTriangleBudget((uint)Mathf.Min(triangleBudget.triangleBudget_Mobile, maxTriangleBudget), false);
                }
                else if (PlayerPrefs.HasKey("GLoDTriangleBudget"))
                {
                    SetTriangleBudget((uint)PlayerPrefs.GetInt("GLoDTriangleBudget"), true);
                }
                else
                {
                    SetTriangleBudget(1000000, true);
                }
            }
            else if (deviceType == IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType.WebGL)
            {
                if (triangleBudget.triangleBudget_WebGL > 0)
                {
                    SetTriangleBudget((uint)Mathf.Min(triangleBudget.triangleBudget_WebGL, maxTriangleBudget), false);
                }
                else if (PlayerPrefs.HasKey("GLoDTriangleBudget"))
                {
                    SetTriangleBudget((uint)PlayerPrefs.GetInt("GLoDTriangleBudget"), true);
                }
                else
                {
                    SetTriangleBudget(1000000, true);
                }
            }
            else
            {
                if (PlayerPrefs.HasKey("GLoDTriangleBudget"))
                {
                    SetTriangleBudget((uint)PlayerPrefs.GetInt("GLoDTriangleBudget"), true);
                }
                else
                {
                    SetTriangleBudget(maxTriangleBudget, true);
                }
            }
        }

        /// <summary>
        /// Saving makes the value the fallback for later loads whose scene gives no budget for the
        /// device.
        /// </summary>
        public void SetTriangleBudget(uint value, bool saveToPlayerPrefs = true)
        {
            glodRuntime.maxTriangleCount = value;
            if (saveToPlayerPrefs) 
            {
                PlayerPrefs.SetInt("GLoDTriangleBudget", (int)value);
            }
        }

        public uint GetCurrentTriangleBudget() 
        {
            return glodRuntime.maxTriangleCount;
        }

        public uint GetMaxTriangleBudget()
        {
            return maxTriangleBudget;
        }

        public void SetInterleavedAsyncMode(bool flag)
        {
            interleavedAsyncMode = flag;
            // The second argument is passed to the runtime as is; the choice is saved as 1 or 0
            // and restored by OnLoadedEvent.
            glodRuntime.SetAsyncTextureUploadMode(flag, 1024);
            
            if (flag)
            {
                PlayerPrefs.SetInt("GLoDInterleavedAsyncMode", 1);
            }
            else
            {
                PlayerPrefs.SetInt("GLoDInterleavedAsyncMode", 0);
            }

            Debug.Log("SetInterleavedAsyncMode: " + flag);
        }

        public bool GetInterleavedAsyncMode()
        {
           return interleavedAsyncMode;
        }

        public void EnableDoubleSidedMode(bool flag)
        {
            // Saved as 1 or 0 so OnLoadedEvent can apply it again to the next load.
            glodRuntime.supportDoubleSided = flag;
            if (flag)
            {
                PlayerPrefs.SetInt("GLoDDoubleSidedMode", 1);
            }
            else 
            {
                PlayerPrefs.SetInt("GLoDDoubleSidedMode", 0);
            }
        }

        public bool GetDoubleSidedMode()
        {
            return glodRuntime.supportDoubleSided;
        }

        /// <summary>
        /// Combines GetBoundsv2 of every GLoD object, growing the first object's bounds with
        /// Encapsulate.
        /// </summary>
        private Bounds GetBoundsOffAllModelObjects() 
        {
            // Starts from the first model's bounds; with no models the center and size are zero.
            Bounds combinedBounds = new Bounds(Vector3.zero, Vector3.zero);
            bool hasBounds = false;

            foreach (IxsaRa.GLoD.GLoDObject glodObject in glodRuntime.GetGLoDObjects()) 
            {
                if (!hasBounds)
                {
                    combinedBounds = glodObject.GetBoundsv2();
                    hasBounds = true;
                }
                else
                {
                    combinedBounds.Encapsulate(glodObject.GetBoundsv2());
                }
            }

            return combinedBounds;
        }

        public Vector3? GetCenterOffAllModelObjects()
        {
            // With no models this returns Vector3.zero rather than null.
            Bounds bounds = GetBoundsOffAllModelObjects();

            return bounds.center;
        }

        public Vector3? GetDimensionsOffAllModelObjects()
        {
            // With no models the size is Vector3.zero.
            Bounds bounds = GetBoundsOffAllModelObjects();

            return bounds.size;
        }

        private void OnLoadedEvent(List<IxsaRa.GLoD.GLoDObject> list) 
        {
            // Saved modes are restored first, so they are in effect before the new objects get
            // their components and listeners.
            if (PlayerPrefs.HasKey("GLoDDoubleSidedMode"))
            {
                EnableDoubleSidedMode(PlayerPrefs.GetInt("GLoDDoubleSidedMode") == 1);
            }
            
            if (PlayerPrefs.HasKey("GLoDInterleavedAsyncMode"))
            {
                SetInterleavedAsyncMode(PlayerPrefs.GetInt("GLoDInterleavedAsyncMode") == 1);
            }

            foreach(IxsaRa.GLoD.GLoDObject gLoDObject in list)
            {
                gLoDObject.gameObject.AddComponent<HomePositionStateObserver>();
                gLoDObject.gameObject.AddComponent<GLoDObjectVisualizationManager>();
            }

            if (CameraRaycastObjectRegistration.instance != null)
            {
                foreach (IxsaRa.GLoD.GLoDObject gLoDObject in list)
                {
                    // Registration uses the default recursive mode, so each model's child objects
                    // get lookup IDs too.
                    CameraRaycastObjectRegistration.instance.RegisterObject(gLoDObject.gameObject);
                }
            }

            foreach (IxsaRa.GLoD.GLoDObject gLoDObject in list)
            {
                // Each object's own onLoaded gives the GameObject that finished loading; material
                // overrides are applied there, when its renderers exist.
                gLoDObject.onLoaded.AddListener(delegate(GameObject go) {
                    IxsaRa.GLoD.GLBObject glbObject = go.GetComponent<IxsaRa.GLoD.GLBObject>();
                    if (glbObject != null)
                    {
                        if (glbObject.cfg.materialOverrideSettings.Count > 0)
                        {
                            // Maps GameObject names to renderers, inactive ones included; when two
                            // renderers share a name only the first one found gets overrides.
                            Dictionary<string, MeshRenderer> renderers = new ();
                            MeshRenderer[] meshRenderers = glbObject.GetComponentsInChildren<MeshRenderer>(true);
                            foreach (MeshRenderer renderer in meshRenderers) 
                            {
                                if (!renderers.ContainsKey(renderer.gameObject.name))
                                {
                                    renderers.Add(renderer.gameObject.name, renderer);
                                }
                            }

                            foreach (IxsaRa.GLoD.GLoDConfig.MaterialOverrideSettings materialOverrideSettings in glbObject.cfg.materialOverrideSettings) 
                            {
                                // Override entries whose patchName matches no renderer are
                                // skipped.
                                if (renderers.ContainsKey(materialOverrideSettings.patchName))
                                {
                                    MeshRenderer renderer = renderers[materialOverrideSettings.patchName];
                                    ApplyMaterialOverwriteSettings(renderer, materialOverrideSettings);
                                }
                            }
                        }
                            
                    }
                });
            }
        }

        private void ApplyMaterialOverwriteSettings(Renderer renderer, IxsaRa.GLoD.GLoDConfig.MaterialOverrideSettings materialOverrideSettings)
        {
            // Renderer.material creates this renderer's own material instance, so the overrides do
            // not change a shared material asset.
            Material material = renderer.material;
            
            // Only values that are set are written; a null factor leaves the material's current
            // value unchanged.
            if (materialOverrideSettings.metallicFactor != null)
            {
                material.SetFloat("_Metallic", materialOverrideSettings.metallicFactor.Value);
            }

            if (materialOverrideSettings.roughnessFactor != null)
            {
                material.SetFloat("_Roughness", materialOverrideSettings.roughnessFactor.Value);
            }

            if (materialOverrideSettings.baseColorFactor != null)
            { 
                material.SetVector("_Color", materialOverrideSettings.baseColorFactor.Value);
            }
        }
    }
}
