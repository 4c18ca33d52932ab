using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace IxsaRa.Core
{
    /// <summary>
    /// Singleton owning the disk cache folder (PlayerPrefs "DiskCachePath", else a folder under
    /// persistentDataPath). The loaders keep their data in sub-folders of it and follow changes
    /// through diskCachePathChangedEvent. Images are fetched once and then read from the cache.
    /// </summary>
    public class DataCacheManager : MonoBehaviour
    {
        public static DataCacheManager instance { get; private set; }

        public string diskCachePath;
        public UnityEvent<string> diskCachePathChangedEvent = new UnityEvent<string>();

        public string previewImageCachePath => Path.Combine(diskCachePath, "previews");
        public string skymapImageCachePath => Path.Combine(diskCachePath, "skymaps");

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;

            string saved = PlayerPrefs.GetString("DiskCachePath", "");
            diskCachePath = !string.IsNullOrWhiteSpace(saved) && IsDirectoryWritable(saved) ? saved : GetDefaultDiskCachePath();
            Directory.CreateDirectory(diskCachePath);
        }

        public string GetDefaultDiskCachePath()
        {
            return Path.Combine(Application.persistentDataPath, "cache");
        }

        /// <summary>True when a file can be created in the folder (created if missing).</summary>
        public bool IsDirectoryWritable(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                string probe = Path.Combine(path, ".write_test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Switches the cache to path if it is writable, saves it and tells the loaders.</summary>
        public bool TrySetNewCachePath(string path, out string error)
        {
            if (string.IsNullOrWhiteSpace(path) || !IsDirectoryWritable(path))
            {
                error = "Directory is not writable: " + path;
                return false;
            }
            error = null;
            diskCachePath = path;
            PlayerPrefs.SetString("DiskCachePath", path);
            diskCachePathChangedEvent.Invoke(diskCachePath);
            return true;
        }

        /// <summary>
        /// Gives the image at url through callback: read from directory/fileName when cached, else
        /// downloaded, stored there and decoded. A failed download or undecodable data gives null.
        /// </summary>
        public void GetImage(string url, string directory, string fileName, Action<Texture2D> callback)
        {
            StartCoroutine(GetImageCoroutine(url, directory, fileName, callback));
        }

        private IEnumerator GetImageCoroutine(string url, string directory, string fileName, Action<Texture2D> callback)
        {
            string file = Path.Combine(directory, fileName);
            byte[] data = null;
            if (File.Exists(file))
            {
                data = File.ReadAllBytes(file);
            }
            else
            {
                using (UnityWebRequest request = UnityWebRequest.Get(url))
                {
                    yield return request.SendWebRequest();
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        data = request.downloadHandler.data;
                        Directory.CreateDirectory(directory);
                        File.WriteAllBytes(file, data);
                    }
                    else
                    {
                        Debug.LogWarning("Image download failed: " + url + " " + request.error);
                    }
                }
            }

            Texture2D tex = null;
            if (data != null)
            {
                tex = new Texture2D(2, 2);
                if (!tex.LoadImage(data))
                {
                    tex = null;
                }
            }
            callback?.Invoke(tex);
        }
    }
}
