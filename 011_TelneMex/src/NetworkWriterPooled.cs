/*
 * A network writer that hands itself back to ConcurrentNetworkWriterPool when disposed, for
 * example by a using block.
 */
using System;

namespace TelneMex
{
    public class NetworkWriterPooled : NetworkWriter, IDisposable
    {
        public void Dispose() => ConcurrentNetworkWriterPool.Return(this);
    }
}
