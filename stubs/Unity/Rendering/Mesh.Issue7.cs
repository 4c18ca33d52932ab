// Stand-in for UnityEngine.Mesh (Unity engine), the advanced mesh API used by 007: vertex streams, index buffer and submeshes kept in memory.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh
    {
        VertexAttributeDescriptor[] vertexLayout = new VertexAttributeDescriptor[0];
        byte[][] vertexStreams = new byte[0][];
        byte[] indexData = new byte[0];
        IndexFormat indexFormat16or32;
        SubMeshDescriptor[] subMeshes = new SubMeshDescriptor[0];

        public Bounds bounds { get; set; }
        public int vertexCount { get; private set; }
        public int subMeshCount => subMeshes.Length;

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            this.vertexCount = vertexCount;
            vertexLayout = (VertexAttributeDescriptor[])attributes.Clone();
            int streams = 0;
            foreach (var a in attributes) streams = Math.Max(streams, a.stream + 1);
            vertexStreams = new byte[streams][];
            for (int s = 0; s < streams; s++) vertexStreams[s] = new byte[vertexCount * StreamStride(s)];
        }

        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])vertexLayout.Clone();

        int StreamStride(int stream)
        {
            int stride = 0;
            foreach (var a in vertexLayout)
                if (a.stream == stream) stride += a.dimension * FormatSize(a.format);
            return stride;
        }

        static int FormatSize(VertexAttributeFormat f) => f switch
        {
            VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4,
            VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16 => 2,
            _ => 1
        };

        // dataStart and count are in elements of data, meshBufferStart in vertices.
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (stream >= vertexStreams.Length) throw new ArgumentException("Mesh has no vertex stream " + stream);
            GpuData.Write(data, dataStart, vertexStreams[stream], meshBufferStart * StreamStride(stream), count);
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat16or32 = format;
            indexData = new byte[indexCount * (format == IndexFormat.UInt16 ? 2 : 4)];
        }

        // dataStart and count are in elements of data, meshBufferStart in indices.
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            GpuData.Write(data, dataStart, indexData, meshBufferStart * (indexFormat16or32 == IndexFormat.UInt16 ? 2 : 4), count);
        }

        public void SetSubMeshes(SubMeshDescriptor[] desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            subMeshes = (SubMeshDescriptor[])desc.Clone();
        }

        public SubMeshDescriptor GetSubMesh(int index) => subMeshes[index];

        public int[] GetIndices(int submesh)
        {
            var d = subMeshes[submesh];
            int[] res = new int[d.indexCount];
            for (int i = 0; i < d.indexCount; i++)
            {
                int k = d.indexStart + i;
                res[i] = d.baseVertex + (indexFormat16or32 == IndexFormat.UInt16 ? BitConverter.ToUInt16(indexData, k * 2) : (int)BitConverter.ToUInt32(indexData, k * 4));
            }
            return res;
        }
    }
}
