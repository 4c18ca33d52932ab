// Stand-in for UnityEngine.Mesh's simple arrays (Unity engine), members used by 005: triangles, vertices, normals, uv and tangents read from and written to the vertex streams and index buffer.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh
    {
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
    }
}
