// Stand-in for UnityEngine.Mesh (Unity engine): vertex streams, index buffer and submeshes kept in memory; the simple arrays (vertices,
// normals, uv, tangents, colours, triangles) read from and written to them; smooth normals from the triangles. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        internal PrimitiveType? primitive;
        internal static Mesh Primitive(PrimitiveType type) => new Mesh { name = type.ToString(), primitive = type };

        /// <summary>Indices of all triangle sub-meshes (with their base vertex); null clears the index buffer.</summary>
        public int[] triangles
        {
            get
            {
                var result = new List<int>();
                for (int i = 0; i < subMeshes.Length; i++)
                    if (subMeshes[i].topology == MeshTopology.Triangles) result.AddRange(GetIndices(i));
                return result.ToArray();
            }
            set
            {
                if (value == null || value.Length == 0)
                {
                    SetIndexBufferParams(0, IndexFormat.UInt16);
                    subMeshes = new SubMeshDescriptor[0];
                    return;
                }
                // Always switches to 32-bit indices and checks none against the vertex count;
                // Unity keeps the mesh's index format, 16-bit by default, and rejects indices past
                // the last vertex.
                SetIndexBufferParams(value.Length, IndexFormat.UInt32);
                SetIndexBufferData(value, 0, 0, value.Length);
                subMeshes = new[] { new SubMeshDescriptor(0, value.Length, MeshTopology.Triangles) };
            }
        }

        public Vector3[] vertices
        {
            get => ToVector3(ReadChannel(VertexAttribute.Position, 3));
            set
            {
                if (value == null)
                {
                    SetVertexBufferParams(0);
                    return;
                }
                WriteChannel(VertexAttribute.Position, 3, FromVector3(value), value.Length);
            }
        }

        public Vector3[] normals
        {
            get => ToVector3(ReadChannel(VertexAttribute.Normal, 3));
            set => WriteChannel(VertexAttribute.Normal, 3, value == null ? null : FromVector3(value), value?.Length ?? 0);
        }

        public Vector4[] tangents
        {
            get
            {
                float[] f = ReadChannel(VertexAttribute.Tangent, 4) ?? new float[0];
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
                float[] f = ReadChannel(VertexAttribute.TexCoord0, 2) ?? new float[0];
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

        /// <summary>A Float32 attribute as a flat array, or null when the mesh has no such attribute.</summary>
        float[] ReadChannel(VertexAttribute attribute, int dimension)
        {
            int index = Array.FindIndex(vertexLayout, a => a.attribute == attribute);
            if (index < 0 || vertexLayout[index].format != VertexAttributeFormat.Float32) return null;
            VertexAttributeDescriptor found = vertexLayout[index];
            int offset = 0;
            for (int i = 0; i < index; i++)
                if (vertexLayout[i].stream == found.stream) offset += vertexLayout[i].dimension * FormatSize(vertexLayout[i].format);
            int stride = StreamStride(found.stream);
            int dims = Math.Min(dimension, found.dimension);
            byte[] stream = vertexStreams[found.stream];
            var result = new float[vertexCount * dimension];
            for (int v = 0; v < vertexCount; v++)
                for (int d = 0; d < dims; d++)
                    result[v * dimension + d] = BitConverter.ToSingle(stream, v * stride + offset + d * 4);
            return result;
        }

        /// <summary>Rewrites the layout with one stream per Float32 attribute, replacing (or, for null, removing) one.</summary>
        void WriteChannel(VertexAttribute attribute, int dimension, float[] values, int count)
        {
            var channels = new List<(VertexAttribute attribute, int dimension, float[] data)>();
            foreach (var a in vertexLayout)
            {
                if (a.attribute == attribute) continue;
                float[] data = ReadChannel(a.attribute, a.dimension);
                if (data != null) channels.Add((a.attribute, a.dimension, data));
            }
            int newCount = vertexCount;
            if (values != null)
            {
                if (channels.Count > 0 && count != vertexCount)
                    throw new ArgumentException("Mesh: array length differs from the vertex count.");
                channels.Add((attribute, dimension, values));
                newCount = count;
            }
            var layout = new VertexAttributeDescriptor[channels.Count];
            for (int i = 0; i < channels.Count; i++)
                layout[i] = new VertexAttributeDescriptor(channels[i].attribute, VertexAttributeFormat.Float32, channels[i].dimension, i);
            SetVertexBufferParams(channels.Count == 0 ? 0 : newCount, layout);
            for (int i = 0; i < channels.Count; i++)
                SetVertexBufferData(channels[i].data, 0, 0, channels[i].data.Length, i);
        }

        static Vector3[] ToVector3(float[] f)
        {
            if (f == null) return new Vector3[0];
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

        VertexAttributeDescriptor[] vertexLayout = new VertexAttributeDescriptor[0];
        byte[][] vertexStreams = new byte[0][];
        byte[] indexData = new byte[0];
        IndexFormat indexFormat16or32;
        SubMeshDescriptor[] subMeshes = new SubMeshDescriptor[0];

        /// <summary>
        /// Holds only what was assigned; Unity recalculates bounds when vertices are set.
        /// </summary>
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
            // flags are ignored and no index is checked; Unity validates indices unless
            // DontValidateIndices is set.
            GpuData.Write(data, dataStart, indexData, meshBufferStart * (indexFormat16or32 == IndexFormat.UInt16 ? 2 : 4), count);
        }

        public void SetSubMeshes(SubMeshDescriptor[] desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            // Stored as given; Unity also checks the index ranges and recalculates bounds unless
            // the flags say otherwise.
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

        public Color[] colors
        {
            get
            {
                float[] f = ReadChannel(VertexAttribute.Color, 4);
                if (f == null) return new Color[0];
                var r = new Color[f.Length / 4];
                for (int i = 0; i < r.Length; i++) r[i] = new Color(f[i * 4], f[i * 4 + 1], f[i * 4 + 2], f[i * 4 + 3]);
                return r;
            }
            set
            {
                if (value == null || value.Length == 0) { WriteChannel(VertexAttribute.Color, 4, null, 0); return; }
                var f = new float[value.Length * 4];
                for (int i = 0; i < value.Length; i++) { f[i * 4] = value[i].r; f[i * 4 + 1] = value[i].g; f[i * 4 + 2] = value[i].b; f[i * 4 + 3] = value[i].a; }
                WriteChannel(VertexAttribute.Color, 4, f, value.Length);
            }
        }

        /// <summary>Removes all vertex data and triangles.</summary>
        public void Clear()
        {
            triangles = null;
            // The vertex layout goes too, whereas Unity's Clear keeps it by default.
            SetVertexBufferParams(0);
        }

        /// <summary>Each vertex normal = normalised sum of the (area-weighted) normals of the triangles using it.</summary>
        public void RecalculateNormals()
        {
            Vector3[] v = vertices;
            int[] t = triangles;
            var n = new Vector3[v.Length];
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }
}
