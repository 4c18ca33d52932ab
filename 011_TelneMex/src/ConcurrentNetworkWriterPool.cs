using System.Runtime.CompilerServices;

namespace TelneMex
{
    public static class ConcurrentNetworkWriterPool
    {
        public const int InitialCapacity = 1000;
        /// <summary>
        /// The factory builds a new writer whenever the pool has none to hand out. 1000 is passed
        /// as the initial capacity.
        /// </summary>
        static readonly ConcurrentPool<NetworkWriterPooled> pool = new ConcurrentPool<NetworkWriterPooled>(() => new NetworkWriterPooled(), InitialCapacity);
        
        /// <summary>
        /// Number of objects in the pool.
        /// </summary>
        public static int Count => pool.Count;
        
        /// <summary>
        /// Get a NetworkWriterPooled from the pool.
        /// </summary>
        /// <returns></returns>
        public static NetworkWriterPooled Get()
        {
            NetworkWriterPooled writer = pool.Get();
            // A writer comes back with its old Position, so it is reset here so callers start
            // writing at offset 0.
            writer.Position = 0; // Reset position on get
            return writer;
        }
        
        /// <summary>
        ///   <para>
        ///     Return a NetworkWriterPooled to the pool.
        ///     This should only be called for pool owners after all references have messages sent
        ///     and released.
        ///     <see cref="!:NetworkWriterPool.Dispose()" />
        ///   </para>
        /// </summary>
        /// <param name="writer"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Return(NetworkWriterPooled writer) => pool.Return(writer);
    }
}
