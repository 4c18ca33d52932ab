// Stand-in for UnityEngine.Mesh colors/Clear/RecalculateNormals (Unity engine): vertex colours as a vertex stream, smooth normals from the triangles.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh
    {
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
