namespace TelneMex
{
    // Acts as an externally extensible version of a typeclass type
    public static class Writer<T> {
        /// <summary>
        /// Null until some code assigns a writer for T.
        /// </summary>
        public static System.Action<NetworkWriter, T> write;
    }
}
