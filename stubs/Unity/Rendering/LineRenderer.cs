// Stand-in for UnityEngine.LineRenderer (Unity engine): holds its points, widths, colours and alignment; nothing is drawn.
namespace UnityEngine
{
    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public int positionCount { get => points.Length; set => System.Array.Resize(ref points, value); }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < points.Length && i < positions.Length; i++) points[i] = positions[i]; }
        public Vector3 GetPosition(int index) => points[index];

        public bool useWorldSpace = true;
        public bool loop;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCornerVertices;
        public int numCapVertices;
        /// <summary>Lines come with the default line material, as the line prefabs and Unity's line component carry one.</summary>
        public LineRenderer() { sharedMaterial = new Material(Shader.Find("Sprites/Default")); }

        public float widthMultiplier { get => startWidth; set { startWidth = value; endWidth = value; } }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public int GetPositions(Vector3[] positions)
        {
            int n = System.Math.Min(positions.Length, points.Length);
            System.Array.Copy(points, positions, n);
            return n;
        }

        public LineAlignment alignment;
    }

    public enum LineAlignment { View = 0, TransformZ = 1 }
}
