using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Textures
{
    /// <summary>
    /// Loader of a scene's texture set (configured by TexturesLoaderManager: JSON URL, auth string,
    /// cache folder). It reports each object it creates through onLoaded and each object it is about
    /// to remove through onToBeDestroyed; the objects are children of this GameObject and are removed
    /// when the loader is disabled.
    /// </summary>
    public class TexturesLoader : MonoBehaviour
    {
        public string jsonUrl = "";
        public string jsonAuthString = "";
        public string diskCachePath = "";

        public UnityEvent<GameObject> onLoaded = new UnityEvent<GameObject>();
        public UnityEvent<GameObject> onToBeDestroyed = new UnityEvent<GameObject>();

        private void OnDisable()
        {
            foreach (Transform child in transform)
            {
                onToBeDestroyed.Invoke(child.gameObject);
                Destroy(child.gameObject);
            }
        }
    }
}
