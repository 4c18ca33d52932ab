/*
 * Numbering starts at 1, so OWNER is 3, MasterClientControlled is 4, and the default value 0
 * matches no member.
 */
namespace TelneMex
{
    public enum NetworkDeletionStrategy
    {
        DestroyGameObject = 1,
        RemoveComponent = 2,
        OWNER,
        MasterClientControlled
    };
}
