// Stand-in for UnityEngine.Mesh's vertex/index buffer API (Unity engine): vertex streams, index buffer and sub-meshes kept as bytes; the simple arrays read from and write to them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public partial class Mesh
    {
        VertexAttributeDescriptor[] layout = new VertexAttributeDescriptor[0];
        byte[][] streams = new byte[0][];
        int vertexCountValue;
        byte[] indexData = new byte[0];
        int indexCountValue;
        IndexFormat indexFormatValue = IndexFormat.UInt16;
        SubMeshDescriptor[] subMeshes = new SubMeshDescriptor[0];

        public int vertexCount => vertexCountValue;
        public IndexFormat indexFormat { get => indexFormatValue; set => indexFormatValue = value; }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            layout = (VertexAttributeDescriptor[])attributes.Clone();
            vertexCountValue = vertexCount;
            int streamCount = 0;
            foreach (var a in layout) streamCount = Math.Max(streamCount, a.stream + 1);
            streams = new byte[streamCount][];
            for (int s = 0; s < streamCount; s++) streams[s] = new byte[StreamStride(s) * vertexCount];
        }

        /// <summary>dataStart, meshBufferStart and count are in elements of T, as in Unity.</summary>
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (stream < 0 || stream >= streams.Length)
                throw new ArgumentException("Mesh.SetVertexBufferData: stream " + stream + " has no attributes.");
            ReadOnlySpan<byte> source = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            int offset = meshBufferStart * Unsafe.SizeOf<T>();
            if (offset + source.Length > streams[stream].Length)
                throw new ArgumentException("Mesh.SetVertexBufferData: data exceeds the vertex buffer size.");
            source.CopyTo(new Span<byte>(streams[stream], offset, source.Length));
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexCountValue = indexCount;
            indexFormatValue = format;
            indexData = new byte[indexCount * (format == IndexFormat.UInt16 ? 2 : 4)];
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            ReadOnlySpan<byte> source = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, dataStart, count));
            int offset = meshBufferStart * Unsafe.SizeOf<T>();
            if (offset + source.Length > indexData.Length)
                throw new ArgumentException("Mesh.SetIndexBufferData: data exceeds the index buffer size.");
            source.CopyTo(new Span<byte>(indexData, offset, source.Length));
        }

        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])layout.Clone();
        public int subMeshCount => subMeshes.Length;
        public SubMeshDescriptor GetSubMesh(int index) => subMeshes[index];

        public int[] GetIndices(int submesh)
        {
            var d = subMeshes[submesh];
            int[] res = new int[d.indexCount];
            for (int i = 0; i < d.indexCount; i++)
            {
                int k = d.indexStart + i;
                res[i] = d.baseVertex + (indexFormatValue == IndexFormat.UInt16 ? BitConverter.ToUInt16(indexData, k * 2) : (int)BitConverter.ToUInt32(indexData, k * 4));
            }
            return res;
        }

        public void SetSubMeshes(SubMeshDescriptor[] desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            foreach (var d in desc)
                if (d.indexStart < 0 || d.indexStart + d.indexCount > indexCountValue)
                    throw new ArgumentException("Mesh.SetSubMeshes: sub-mesh indices lie outside the index buffer.");
            subMeshes = (SubMeshDescriptor[])desc.Clone();
        }

        /// <summary>Triangle indices of all sub-meshes (with their base vertex); null clears the index buffer.</summary>
        public int[] triangles
        {
            get
            {
                var result = new List<int>();
                foreach (var d in subMeshes)
                {
                    if (d.topology != MeshTopology.Triangles) continue;
                    for (int i = 0; i < d.indexCount; i++) result.Add(IndexAt(d.indexStart + i) + d.baseVertex);
                }
                return result.ToArray();
            }
            set
            {
                if (value == null || value.Length == 0)
                {
                    SetIndexBufferParams(0, indexFormatValue);
                    subMeshes = new SubMeshDescriptor[0];
                    return;
                }
                SetIndexBufferParams(value.Length, IndexFormat.UInt32);
                SetIndexBufferData(value, 0, 0, value.Length);
                subMeshes = new[] { new SubMeshDescriptor(0, value.Length, MeshTopology.Triangles) };
            }
        }

        public Vector3[] vertices
        {
            get { var f = ReadChannel(VertexAttribute.Position, 3); return f == null ? new Vector3[0] : ToVector3(f); }
            set
            {
                if (value == null) { ClearVertices(); return; }
                WriteChannel(VertexAttribute.Position, 3, FromVector3(value), value.Length);
            }
        }

        public Vector3[] normals
        {
            get { var f = ReadChannel(VertexAttribute.Normal, 3); return f == null ? new Vector3[0] : ToVector3(f); }
            set => WriteChannel(VertexAttribute.Normal, 3, value == null ? null : FromVector3(value), value?.Length ?? 0);
        }

        public Vector4[] tangents
        {
            get
            {
                var f = ReadChannel(VertexAttribute.Tangent, 4);
                if (f == null) return new Vector4[0];
                var r = new Vector4[f.Length / 4];
                for (int i = 0; i < r.Length; i++) r[i] = new Vector4(f[i * 4], f[i * 4 + 1], f[i * 4 + 2], f[i * 4 + 3]);
                return r;
            }
            set
            {
                float[] f = null;
                if (value != null)
                {
                    f = new float[value.Length * 4];
                    for (int i = 0; i < value.Length; i++) { f[i * 4] = value[i].x; f[i * 4 + 1] = value[i].y; f[i * 4 + 2] = value[i].z; f[i * 4 + 3] = value[i].w; }
                }
                WriteChannel(VertexAttribute.Tangent, 4, f, value?.Length ?? 0);
            }
        }

        public Vector2[] uv
        {
            get
            {
                var f = ReadChannel(VertexAttribute.TexCoord0, 2);
                if (f == null) return new Vector2[0];
                var r = new Vector2[f.Length / 2];
                for (int i = 0; i < r.Length; i++) r[i] = new Vector2(f[i * 2], f[i * 2 + 1]);
                return r;
            }
            set
            {
                float[] f = null;
                if (value != null)
                {
                    f = new float[value.Length * 2];
                    for (int i = 0; i < value.Length; i++) { f[i * 2] = value[i].x; f[i * 2 + 1] = value[i].y; }
                }
                WriteChannel(VertexAttribute.TexCoord0, 2, f, value?.Length ?? 0);
            }
        }

        Bounds? boundsSet;

        /// <summary>Box around the vertex positions, unless bounds were set (as Unity allows).</summary>
        public Bounds bounds
        {
            set => boundsSet = value;
            get
            {
                if (boundsSet.HasValue) return boundsSet.Value;
                var v = vertices;
                if (v.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(v[0], Vector3.zero);
                foreach (var p in v) b.Encapsulate(p);
                return b;
            }
        }

        // ---- internals ----

        int IndexAt(int i) => indexFormatValue == IndexFormat.UInt16
            ? BitConverter.ToUInt16(indexData, i * 2)
            : (int)BitConverter.ToUInt32(indexData, i * 4);

        static int AttributeSize(VertexAttributeDescriptor a)
        {
            int size;
            switch (a.format)
            {
                case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32: size = 4; break;
                case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16: case VertexAttributeFormat.SNorm16:
                case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16: size = 2; break;
                default: size = 1; break;
            }
            return size * a.dimension;
        }

        int StreamStride(int stream)
        {
            int stride = 0;
            foreach (var a in layout) if (a.stream == stream) stride += AttributeSize(a);
            return stride;
        }

        /// <summary>Float32 channel of the attribute as a flat array, or null when the mesh lacks it.</summary>
        float[] ReadChannel(VertexAttribute attribute, int dimension)
        {
            int offset = 0;
            VertexAttributeDescriptor found = default;
            bool has = false;
            foreach (var a in layout)
            {
                if (a.attribute == attribute) { found = a; has = true; break; }
            }
            if (!has || found.format != VertexAttributeFormat.Float32) return null;
            foreach (var a in layout)
            {
                if (a.attribute == attribute) break;
                if (a.stream == found.stream) offset += AttributeSize(a);
            }
            int stride = StreamStride(found.stream);
            int dims = Math.Min(dimension, found.dimension);
            var result = new float[vertexCountValue * dimension];
            byte[] stream = streams[found.stream];
            for (int v = 0; v < vertexCountValue; v++)
                for (int d = 0; d < dims; d++)
                    result[v * dimension + d] = BitConverter.ToSingle(stream, v * stride + offset + d * 4);
            return result;
        }

        /// <summary>Rewrites the layout with one stream per attribute, replacing (or removing, for null) one channel.</summary>
        void WriteChannel(VertexAttribute attribute, int dimension, float[] values, int count)
        {
            var channels = new List<(VertexAttribute attribute, int dimension, float[] data)>();
            foreach (var a in layout)
            {
                if (a.attribute == attribute) continue;
                var data = ReadChannel(a.attribute, a.dimension);
                if (data != null) channels.Add((a.attribute, a.dimension, data));
            }
            int newCount = vertexCountValue;
            if (values != null)
            {
                if (channels.Count > 0 && count != vertexCountValue)
                    throw new ArgumentException("Mesh: array length differs from the vertex count.");
                channels.Add((attribute, dimension, values));
                newCount = count;
            }
            var descriptors = new VertexAttributeDescriptor[channels.Count];
            for (int i = 0; i < channels.Count; i++)
                descriptors[i] = new VertexAttributeDescriptor(channels[i].attribute, VertexAttributeFormat.Float32, channels[i].dimension, i);
            SetVertexBufferParams(channels.Count == 0 ? 0 : newCount, descriptors);
            for (int i = 0; i < channels.Count; i++)
                SetVertexBufferData(channels[i].data, 0, 0, channels[i].data.Length, i);
        }

        void ClearVertices()
        {
            layout = new VertexAttributeDescriptor[0];
            streams = new byte[0][];
            vertexCountValue = 0;
        }

        static Vector3[] ToVector3(float[] f)
        {
            var r = new Vector3[f.Length / 3];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector3(f[i * 3], f[i * 3 + 1], f[i * 3 + 2]);
            return r;
        }

        static float[] FromVector3(Vector3[] v)
        {
            var f = new float[v.Length * 3];
            for (int i = 0; i < v.Length; i++) { f[i * 3] = v[i].x; f[i * 3 + 1] = v[i].y; f[i * 3 + 2] = v[i].z; }
            return f;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position = 0, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }

    public enum VertexAttributeFormat { Float32 = 0, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public Bounds bounds { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            bounds = default;
        }
    }
}
