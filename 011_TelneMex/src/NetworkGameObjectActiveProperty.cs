/*
 * Syncs a GameObject's active flag, starting from its own activeSelf state.
 */
using UnityEngine;

namespace TelneMex
{
    public class NetworkGameObjectActiveProperty : NetworkProperty<bool>
    {
        public NetworkGameObjectActiveProperty(GameObject go) : 
            base(v => { go.SetActive(v); }, go.activeSelf)
        {
        }
    }
}
