namespace TelneMex
{
    // Note the order is important, as this expresses the numerical 
    // order of persistence
    public enum PersistenceLevel
    {
        /// <summary>
        /// Comparisons such as level &gt;= Scene rely on this order.
        /// </summary>
        Client,
        Scene,
        Session,
        Persistent,
        None,
        NONE = None,
        Deletable,
        LOCAL,
        Global,
        DEFAULT,
        INT_PERSISTENT,
        EXPLICIT_DESTROY,
        PersistUntilOwnerDisconnect,
        NonTransientLost
    }
}
