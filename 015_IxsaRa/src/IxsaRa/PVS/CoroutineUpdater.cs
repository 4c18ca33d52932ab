/*
 * A lazily created singleton MonoBehaviour. The first read of Instance creates a GameObject
 * carrying this component and marks it DontDestroyOnLoad, so it survives scene loads.
 */
using UnityEngine;

namespace IxsaRa.PVS
{
    public class CoroutineUpdater : MonoBehaviour
    {
        private static CoroutineUpdater instance;

        public static CoroutineUpdater Instance
        {
            get
            {
                // Unity's == also reports a destroyed object as null, in which case a new host is
                // created.
                if (instance == null)
                {
                    GameObject gameObject = new GameObject("CoroutineUpdater");
                    instance = gameObject.AddComponent<CoroutineUpdater>();
                    DontDestroyOnLoad(gameObject);
                }
                return instance;
            }
        }
    }
}
