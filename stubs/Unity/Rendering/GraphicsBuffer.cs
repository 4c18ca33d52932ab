// Stand-in for UnityEngine.GraphicsBuffer (Unity engine): the buffer's bytes kept in memory; no GPU.
using System;

namespace UnityEngine
{
    public class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, Structured = 16, Raw = 32, Counter = 128 }

        internal byte[] store;
        public Target target { get; }
        public int count { get; }
        public int stride { get; }

        public GraphicsBuffer(Target target, int count, int stride)
        {
            this.target = target;
            this.count = count;
            this.stride = stride;
            store = new byte[count * stride];
        }

        public void SetData(Array data) => GpuData.Write(data, 0, store, 0, data.Length);
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) =>
            GpuData.Write(data, managedBufferStartIndex, store, graphicsBufferStartIndex * stride, count);
        public void GetData(Array data) => GpuData.Read(store, 0, data, data.Length);
        /// <summary>
        /// Unlike Unity's Dispose, nothing is released; the store just becomes empty.
        /// </summary>
        public void Dispose() { store = new byte[0]; }
    }
}
