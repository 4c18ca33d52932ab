using UnityEngine;
using IxsaRa.Portals;

namespace IxsaRa.Core
{
    /// <summary>
    /// Singleton for the portal views a scene places (render-to-texture windows). Init runs with
    /// the scene's modules and Clear with the scene's cleanup; the portals it made are children of
    /// this object, so clearing destroys them.
    /// </summary>
    public class PortalLoaderManager : MonoBehaviour
    {
        public static PortalLoaderManager instance { get; private set; }

        public bool initialized { get; private set; }

        /// <summary>Makes the scene's portals as children of this object.</summary>
        public PortalLoader loader { get; private set; }

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;
            loader = new PortalLoader(transform);
        }

        public void Init()
        {
            initialized = true;
        }

        public void Clear()
        {
            foreach (Transform child in transform)
            {
                Destroy(child.gameObject);
            }
            initialized = false;
        }
    }
}
