// Stand-in for UnityEngine.ComputeBuffer and GraphicsBuffer (Unity engine): GPU buffers held as bytes in memory.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public class ComputeBuffer : IDisposable
    {
        byte[] data;

        public int count { get; }
        public int stride { get; }

        public ComputeBuffer(int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("ComputeBuffer: count and stride must be positive.");
            this.count = count;
            this.stride = stride;
            data = new byte[count * stride];
        }

        public void SetData(Array values)
        {
            int bytes = Buffer.ByteLength(values);
            Buffer.BlockCopy(values, 0, data, 0, Math.Min(bytes, data.Length));
        }

        public void GetData(Array values)
        {
            int bytes = Buffer.ByteLength(values);
            Buffer.BlockCopy(data, 0, values, 0, Math.Min(bytes, data.Length));
        }

        public void Release() { data = null; }
        public void Dispose() => Release();
    }

    public class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }

        byte[] data;

        public Target target { get; }
        public int count { get; }
        public int stride { get; }

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("GraphicsBuffer: count and stride must be positive.");
            this.target = target;
            this.count = count;
            this.stride = stride;
            data = new byte[count * stride];
        }

        public void SetData(Array values)
        {
            int bytes = Buffer.ByteLength(values);
            Buffer.BlockCopy(values, 0, data, 0, Math.Min(bytes, data.Length));
        }

        public void GetData(Array values)
        {
            int bytes = Buffer.ByteLength(values);
            Buffer.BlockCopy(data, 0, values, 0, Math.Min(bytes, data.Length));
        }

        public void Release() { data = null; }
        public void Dispose() => Release();
    }
}
