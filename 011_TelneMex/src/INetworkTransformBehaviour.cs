/*
 * Implemented by components that register with a NetworkObject under a uint index and expose their
 * Transform.
 */
using UnityEngine;

namespace TelneMex
{
    public interface INetworkTransformBehaviour
    {
        void Register(NetworkObject nobj, uint _index);
        Transform GetTransform();
    }
}
