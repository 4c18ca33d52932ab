// Stand-in for UnityEngine.UI.VertexHelper / UIVertex (Unity UI): collects the vertices and triangles a Graphic builds; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        /// <summary>
        /// Unity's simpleVert also sets a normal, tangent and UVs. This vertex has only position
        /// and colour.
        /// </summary>
        public static UIVertex simpleVert => new UIVertex { position = Vector3.zero, color = new Color32(255, 255, 255, 255) };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> indices = new List<int>();

        public int currentVertCount => verts.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }
}
