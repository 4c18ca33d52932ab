/*
 * A one-method contract: an implementer is handed the NetworkObject it belongs to.
 */
namespace TelneMex
{
    public interface INetworkBehaviour
    {
        void Register(NetworkObject networkObject);
    }
}
