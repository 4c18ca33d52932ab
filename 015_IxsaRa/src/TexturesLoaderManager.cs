/*
 * Single scene-wide manager that configures a textures loader from the active scene's settings and
 * keeps its cache folder in step with the data cache. Texture objects are registered for camera
 * raycasts when loaded and deregistered when removed.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Core;
using IxsaRa.Textures;
using IxsaRa.Utility;


public class TexturesLoaderManager : MonoBehaviour
{
    public static TexturesLoaderManager instance { get; private set; }

    private TexturesLoader loader;

    private void Awake()
    {
        if (instance != null && instance != this)
        {
            // A second instance removes only this component, not its GameObject, and skips all
            // setup.
            Destroy(this);
            return;
        }
        instance = this;

        loader = GetComponent<TexturesLoader>();
        DataCacheManager.instance.diskCachePathChangedEvent.AddListener(OnDiskCachePathChanged);
        // Called once directly so the loader has a path before any change event fires.
        OnDiskCachePathChanged(DataCacheManager.instance.diskCachePath);

        loader.onLoaded.AddListener(OnLoadedEvent);
        loader.onToBeDestroyed.AddListener(OnDestroyEvent);
    }

    public void TryLoad()
    {
        // The loader stays disabled when the scene has no texture URL; it is enabled only after
        // the URL and auth string are set.
        loader.enabled = false;
        RalbeTorTextureSettings textureSettings = SceneManager.instance.GetActiveSceneDescription().ralbetorTextureSettings;
        string jsonUrl = textureSettings.url;

        if (!string.IsNullOrEmpty(jsonUrl))
        {
            loader.jsonUrl = UserManager.instance.database.GetSceneRelativeUrl(SceneManager.instance.GetActiveSceneDescription().id, jsonUrl);

            // Both scene credentials must be non-blank; otherwise the database's own auth string
            // is used.
            if (!string.IsNullOrWhiteSpace(textureSettings.userName) && !string.IsNullOrWhiteSpace(textureSettings.passWord))
            {
                loader.jsonAuthString = CreateAuthString.CreateString(textureSettings.userName, textureSettings.passWord);
            }
            else
            {
                loader.jsonAuthString = UserManager.instance.database.GetAuthString();
            }

            loader.enabled = true;
        }
    }

    private void OnDiskCachePathChanged(string diskCachePath)
    {
        // A cache path of "/data/cache" becomes "/data/cache/tex/".
        loader.diskCachePath = Path.Combine(diskCachePath, "tex/");
    }

    private void OnLoadedEvent(GameObject go)
    {
        if (CameraRaycastObjectRegistration.instance != null)
        {
            CameraRaycastObjectRegistration.instance.RegisterObject(go, false);
        }
    }

    private void OnDestroyEvent(GameObject go)
    {
        if (CameraRaycastObjectRegistration.instance != null)
        {
            CameraRaycastObjectRegistration.instance.DeregisterObject(go, false);
        }
    }
}
