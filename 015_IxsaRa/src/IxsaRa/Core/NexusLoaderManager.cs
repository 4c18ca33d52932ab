using Galdatec.RalbeTorNexus;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Core
{
    /// <summary>
    /// Singleton that points the Nexus loader (and its PVS runtime) at the active scene's models,
    /// keeps the traverser the loader creates, and reports centre and size of the loaded objects.
    /// Sibling of GLoDLoaderManager. The loader itself checks its licence before it loads anything.
    /// </summary>
    public class NexusLoaderManager : MonoBehaviour
    {
        public static NexusLoaderManager instance { get; private set; }

        public RalbeTorNexusObjectLoader loader;
        public IxsaRa.PVS.PVSRuntime pvsRuntime;
        public RalbeTorNexusObjectsTraverser traverser;

        public UnityEvent<bool> pvsRuntimeRunningChangedEvent = new UnityEvent<bool>();
        public UnityEvent<bool> nexusCachingInProgressEvent = new UnityEvent<bool>();
        public UnityEvent<float> nexusCachingProgressChangedEvent = new UnityEvent<float>();
        public bool nexusCachingInProgress = false;

        // Nexus models of the active scene, named in the scene description; empty: nothing to load.
        private string modelsUrl = "";
        private bool allLoaded = true;
        private bool pvsRuntimeState_LF = false;

        void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;

            if (loader == null)
            {
                loader = GetComponent<RalbeTorNexusObjectLoader>();
            }
            if (pvsRuntime == null)
            {
                pvsRuntime = GetComponent<IxsaRa.PVS.PVSRuntime>();
            }

            loader.onTraverserRunning.AddListener(t => traverser = t);
            loader.onTraverserStopping.AddListener(t => { if (traverser == t) traverser = null; });
            loader.onAllLoaded.AddListener(_ => allLoaded = true);

            DataCacheManager.instance.diskCachePathChangedEvent.AddListener(OnDiskCachePathChanged);
            OnDiskCachePathChanged(DataCacheManager.instance.diskCachePath);
        }

        private void Update()
        {
            if (pvsRuntime == null)
            {
                return;
            }
            if (pvsRuntime.running != pvsRuntimeState_LF)
            {
                pvsRuntimeRunningChangedEvent.Invoke(pvsRuntime.running);
            }
            pvsRuntimeState_LF = pvsRuntime.running;
        }

        private void OnDiskCachePathChanged(string diskCachePath)
        {
            loader.diskCachePath = Path.Combine(diskCachePath, "nxs/");
            if (pvsRuntime != null)
            {
                pvsRuntime.diskCachePath = Path.Combine(diskCachePath, "pvs/");
            }
        }

        /// <summary>
        /// Takes the models URL of the active scene (relative to /scenes/{id}/ on the backend) and
        /// enables the loader for it. A scene without Nexus models leaves the loader off and counts
        /// as loaded at once.
        /// </summary>
        public void TryLoad()
        {
            SceneDescription sd = SceneManager.instance.GetActiveSceneDescription();
            modelsUrl = sd.ralbetorLoaderSettings != null && !string.IsNullOrWhiteSpace(sd.ralbetorLoaderSettings.nexusUrl) ? sd.ralbetorLoaderSettings.nexusUrl : "";
            if (modelsUrl == "")
            {
                allLoaded = true;
                return;
            }

            allLoaded = false;
            loader.jsonUrl = UserManager.instance.database.GetSceneRelativeUrl(sd.id, modelsUrl);
            loader.jsonAuthString = UserManager.instance.database.GetAuthString();
            loader.cutUpdateCamera = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0).GetComponent<Camera>();
            loader.enabled = true;
        }

        public bool AllLoaded()
        {
            return allLoaded;
        }

        public bool IsRunning()
        {
            return loader.enabled && loader.IsRunning();
        }

        /// <summary>Stops the loader, which removes its objects, and forgets the scene's models.</summary>
        public void Clear()
        {
            if (pvsRuntime != null && pvsRuntime.enabled)
            {
                pvsRuntime.enabled = false;
            }
            loader.enabled = false;
            modelsUrl = "";
            allLoaded = true;
        }

        public uint GetCurrentTriangleBudget()
        {
            return traverser != null && traverser.cfg != null ? traverser.cfg.traversalInfluencedTriangleBudget : 0;
        }

        /// <summary>Sets the traverser's triangle budget; save stores it as the player's choice.</summary>
        public void SetTriangleBudget(uint budget, bool save)
        {
            if (traverser != null && traverser.cfg != null)
            {
                traverser.cfg.traversalInfluencedTriangleBudget = budget;
            }
            if (save)
            {
                PlayerPrefs.SetInt("NexusTriangleBudget", (int)budget);
            }
        }

        /// <summary>Downloads every node of all models into the disk cache, reporting progress. The
        /// traverser refuses to cache while it runs, so it pauses until caching is done.</summary>
        public void StartCacheAllModels()
        {
            if (traverser == null || nexusCachingInProgress)
            {
                return;
            }
            nexusCachingInProgress = true;
            nexusCachingInProgressEvent.Invoke(true);
            traverser.SetRunning(false);
            traverser.CacheAllModels(4, (bool done) =>
            {
                traverser.SetRunning(true);
                nexusCachingInProgress = false;
                nexusCachingInProgressEvent.Invoke(false);
            }, (float progress) => nexusCachingProgressChangedEvent.Invoke(progress));
        }

        /// <summary>Centre of the combined bounds of all loaded Nexus objects; null when none.</summary>
        public Vector3? GetCenterOffAllNexusObjects()
        {
            Bounds? b = GetCombinedBounds();
            return b.HasValue ? b.Value.center : (Vector3?)null;
        }

        /// <summary>Size of the combined bounds of all loaded Nexus objects; null when none.</summary>
        public Vector3? GetDimensionsOffAllNexusObjects()
        {
            Bounds? b = GetCombinedBounds();
            return b.HasValue ? b.Value.size : (Vector3?)null;
        }

        private Bounds? GetCombinedBounds()
        {
            Bounds? combined = null;
            List<GameObject> objects = loader.GetNexusObjects();
            if (objects == null)
            {
                return null;
            }
            foreach (GameObject go in objects)
            {
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    if (combined.HasValue)
                    {
                        Bounds c = combined.Value;
                        c.Encapsulate(r.bounds);
                        combined = c;
                    }
                    else
                    {
                        combined = r.bounds;
                    }
                }
            }
            return combined;
        }
    }
}
