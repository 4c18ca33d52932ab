using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// A component that adds its networked properties to the NetworkObject that collects it
    /// (NetworkBehaviourCollection calls Register before the object registers).
    /// </summary>
    public abstract class NetworkBehaviour : MonoBehaviour, INetworkBehaviour {
        public virtual void Register(NetworkObject networkObject) {
        }
    }
}
