namespace TelneMex
{
    /// <summary>
    /// How an object got its network registration; Unknown is the default value.
    /// </summary>
    public enum NetworkRegistrationMode {
        Unknown,
        Link,
        FromLocal,
        FromNetwork,
        LinkFromAncestor,
        LocalOnly,
        Global,
        Auto,
        AUTOMATIC = Auto,
        NONE,
        Manual,
        ASSIGN,
        DEFAULT,
        MASTER,
        LAST,
        PERSISTENT_MANUALLY,
        NoNetworkObject,
        AutoGameObject,
        LocalCreateFullSync
    }
}
