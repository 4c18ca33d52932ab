// Stand-in for UnityEngine.ComputeBuffer (Unity engine): the buffer's bytes kept in memory; no GPU.
using System;
using Unity.Collections;

namespace UnityEngine
{
    public class ComputeBuffer : IDisposable
    {
        internal byte[] store;
        public int count { get; }
        public int stride { get; }

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default, ComputeBufferMode.Immutable) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type) : this(count, stride, type, ComputeBufferMode.Immutable) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type, ComputeBufferMode usage)
        {
            this.count = count;
            this.stride = stride;
            store = new byte[count * stride];
        }

        public void SetData(Array data) => GpuData.Write(data, 0, store, 0, data.Length);
        public void GetData(Array data) => GpuData.Read(store, 0, data, data.Length);

        // A view on the buffer's bytes from element computeBufferStartIndex (in elements of T).
        public NativeArray<T> BeginWrite<T>(int computeBufferStartIndex, int count) where T : struct =>
            NativeArray<T>.View(store, computeBufferStartIndex * System.Runtime.InteropServices.Marshal.SizeOf<T>(), count);
        /// <summary>
        /// countWritten is ignored; writes through BeginWrite's view need no further step here.
        /// </summary>
        public void EndWrite<T>(int countWritten) where T : struct { }

        public void Dispose() { store = new byte[0]; }
    }
}
