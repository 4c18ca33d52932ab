namespace TelneMex
{
    // defines the behaviour of the property when inserted into an IndexedSetProperty
    public enum AggregateType
    {
        /// <summary>
        /// The value is not combined with other entries.
        /// </summary>
        NONE,
        SUM,
        Or
    }
}
