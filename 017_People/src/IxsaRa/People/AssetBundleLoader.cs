/*
 * Loads Unity AssetBundles from URLs and hands a named prefab from them to callers through
 * callbacks. LoadAsset starts a coroutine on a singleton component that is created when first
 * needed. The first request for a URL downloads the bundle, and later requests for the same URL
 * wait in a per-URL queue. When the download ends, every queued request gets either the bundle or
 * the error. Bundles that download successfully are cached by URL and reused, and a helper maps
 * the running platform to a platform name string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace IxsaRa.People
{
    /// <summary>
    /// Pairs the prefab name one caller wants with that caller's callback, so several requests
    /// sharing one bundle download can each pick their own prefab.
    /// </summary>
    class AssetLoadRequest
    {
        public string prefabName;
        public Action<string, GameObject> callback;

        public AssetLoadRequest(string prefabName, Action<string, GameObject> callback)
        {
            this.prefabName = prefabName;
            this.callback = callback;
        }

        /// <summary>
        /// On error the callback gets the error and a null prefab. Otherwise it gets the prefab
        /// named prefabName from the bundle, which Unity returns as null when the bundle has no
        /// such asset.
        /// </summary>
        public void Invoke(string error, AssetBundle bundle)
        {
            if (error != null) {
                callback.Invoke(error, null);
            } else {
                GameObject prefab = bundle.LoadAsset<GameObject>(prefabName);
                callback.Invoke(error, prefab);
            }
        }
    }

    public class AssetBundleLoader : MonoBehaviour
    {
        /// <summary>
        /// Holds bundles that finished downloading, keyed by URL. Entries are never removed here,
        /// so later requests reuse them without a new download.
        /// </summary>
        Hashtable loadedAssetBundles = new Hashtable();
        /// <summary>
        /// Holds requests waiting on a URL whose download is in progress. The entry exists from the
        /// start of the download until InvokeCallbacks answers the requests and removes it.
        /// </summary>
        Dictionary<string, List<AssetLoadRequest>> loadingRequests = new Dictionary<string, List<AssetLoadRequest>>();

        private static AssetBundleLoader instance;
        /// <summary>
        /// Created on first access as a new GameObject carrying this component, so LoadAsset needs
        /// no scene setup.
        /// </summary>
        public static AssetBundleLoader Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new GameObject("AssetBundleLoader").AddComponent<AssetBundleLoader>();
                }
                return instance;
            }
        }

        /// <summary>
        /// StartCoroutine runs the coroutine up to its first yield, so for a cached bundle the
        /// callback fires before this returns. Otherwise it fires after the download.
        /// </summary>
        public static void LoadAsset(string url, string prefabName, Action<string, GameObject> callback) {
            Instance.StartCoroutine(Instance.LoadAssetCoroutine(url, prefabName, callback));
        }

        IEnumerator LoadAssetCoroutine(string url, string prefabName, Action<string, GameObject> callback) {
            AssetLoadRequest request = new AssetLoadRequest(prefabName, callback);
            if (loadingRequests.ContainsKey(url)) {
                // Another thread is already loading this bundle, but not finished yet. Just add to callback from then
                loadingRequests[url].Add(request);
            } else {
                // This is the first request for an uncached URL. Its queue is registered before
                // yielding so that requests arriving during the download join it instead of
                // starting a second download.
                if (!loadedAssetBundles.ContainsKey(url)) {
                    List<AssetLoadRequest> newRequests = new List<AssetLoadRequest>();
                    newRequests.Add(request);
                    loadingRequests.Add(url, newRequests);

                    using (UnityWebRequest www = UnityWebRequestAssetBundle.GetAssetBundle(url))
                    {
                        // Suspends until the download completes. The using block disposes the
                        // request on every exit, including the early yield break.
                        yield return www.SendWebRequest();

                        // On failure every queued request gets the error and the queue is removed.
                        // Nothing is cached, so a later call for this URL tries the download
                        // again.
                        if (www.result != UnityWebRequest.Result.Success)
                        {
                            InvokeCallbacks(url, www.error, null);
                            yield break;
                        }

                        AssetBundle bundle = DownloadHandlerAssetBundle.GetContent(www);
                        loadedAssetBundles.Add(url, bundle);
                    }
                }
                else
                {
                    // We already loaded this AssetBundle but it's not yet instantiated for some reason.
                    // Just put the request on the queue.
                    List<AssetLoadRequest> outList;
                    if (loadingRequests.TryGetValue(url, out outList))
                    {
                        outList.Add(request);
                    } else
                    {
                        loadingRequests.Add(url, new List<AssetLoadRequest> { request });
                    }
                }
                // Reached after a successful download or for an already cached bundle. Answers
                // every queued request for this URL, this one included, with the cached bundle.
                InvokeCallbacks(url, null, (AssetBundle)loadedAssetBundles[url]);
            }
            yield break;
        }

        private void InvokeCallbacks(string url, string error, AssetBundle bundle) {
            List<AssetLoadRequest> outList;
            if (loadingRequests.TryGetValue(url, out outList)) {
                foreach (AssetLoadRequest loadRequest in outList)
                {
                    loadRequest.Invoke(error, bundle);
                }
                loadingRequests.Remove(url);
            }
        }

        /// <summary>
        /// Desktop editors and players share a name. Any other platform logs a message and gets an
        /// empty string.
        /// </summary>
        public static string GetPlatformName()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.WindowsPlayer:
                    return "StandaloneWindows64";
                
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    return "StandaloneOSX";
                
                case RuntimePlatform.LinuxEditor:
                case RuntimePlatform.LinuxPlayer:
                    return "StandaloneLinux64";

                case RuntimePlatform.WebGLPlayer:
                    return "WebGL";

                case RuntimePlatform.Android:
                    return "Android";

                case RuntimePlatform.IPhonePlayer:
                    return "iOS";
                
                default:
                    Debug.Log("Running on an unknown platform");
                    return "";
            }
        }

    }
}
