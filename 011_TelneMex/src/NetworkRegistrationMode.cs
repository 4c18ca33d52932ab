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
        NONE,
        Manual,
        ASSIGN,
        DEFAULT,
        MASTER,
        LAST,
        PERSISTENT_MANUALLY,
        NoNetworkObject,
        AutoGameObject,
        LocalCreateFullSync,
        // Scene objects named uniquely on every client: linked by name. Aliases at the end, so no member after them moves.
        Auto = Link,
        AUTOMATIC = Link
    }
}
