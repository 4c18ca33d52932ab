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
        NoNetworkObject,
        // Aliases at the end, so no member before them moves.
        // Scene objects named uniquely on every client: linked by name.
        Auto = Link,
        AUTOMATIC = Link,
        // Scene objects, visual objects and docking slots of the scene (networkName = GameObject name, Session).
        Global = Link,
        // Headwear docking slots each client makes for every avatar under the same name.
        DEFAULT = Link,
        MASTER = Link,
        // Handles of behaviour objects every client loads from the same file, named "<name>_NTLO".
        Manual = Link,
        // State entities each client creates under the same name (NetworkStatefulEntity.Create).
        LAST = Link,
        // NetworkTransformLinkObject: linked by its GameObject name.
        PERSISTENT_MANUALLY = Link,
        // Handles of scene objects present on every client, named "<name>_NTHO".
        AutoGameObject = Link,
        // Task buttons each client makes for each shared task, named "DepthButton<task id>".
        LocalCreateFullSync = Link,
        // Handles kept on this client only (PersistenceLevel.LOCAL).
        NONE = LocalOnly,
        // Parts of an avatar's model, named by the avatar per model and linked under it.
        ASSIGN = LinkFromAncestor
    }
}
