namespace TelneMex
{
    // Acts as an externally extensible version of a typeclass type
    public static class Reader<T> {
        /// <summary>
        /// Null until some code assigns a reader for T.
        /// </summary>
        public static System.Func<NetworkReader, T> read;
    }
}
