using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace IxsaRa.UI
{
    /// <summary>
    /// Downloads an image over HTTP(S) and hands it over as a Texture2D. Sits on the Image object
    /// that shows the picture, and runs the download as a coroutine of that object.
    /// </summary>
    public class ImageDownloader : MonoBehaviour
    {
        public void DownloadImage(string url, Action<Texture2D> onLoaded)
        {
            StartCoroutine(Download(url, onLoaded));
        }

        private IEnumerator Download(string url, Action<Texture2D> onLoaded)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("Image " + url + " could not be downloaded: " + request.error);
                    yield break;
                }
                Texture2D texture = new Texture2D(2, 2);
                if (!texture.LoadImage(request.downloadHandler.data))
                {
                    Debug.LogWarning("Image " + url + " is no readable image");
                    yield break;
                }
                texture.name = url;
                onLoaded(texture);
            }
        }
    }
}
