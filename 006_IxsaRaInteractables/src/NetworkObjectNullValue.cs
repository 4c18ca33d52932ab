/*
 * Gives a NetworkObject subclass a lazily found, scene-wide instance.
 */
using TelneMex;
using UnityEngine;

namespace IxsaRa.Interactables
{
    public class NetworkObjectNullValue : NetworkObject
    {
        private static NetworkObjectNullValue _instance;

        /// <summary>
        /// Singleton instance of this component
        /// </summary>
        public static NetworkObjectNullValue instance
        {
            get
            {
                // Unity's null check is also true for a destroyed instance, so the search runs
                // again, including inactive objects.
                if (_instance == null)
                    _instance = FindFirstObjectByType<NetworkObjectNullValue>(FindObjectsInactive.Include);
                return _instance;
            }
        }
    }
}
