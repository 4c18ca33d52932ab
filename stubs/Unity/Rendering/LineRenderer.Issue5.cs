// Stand-in for UnityEngine.LineRenderer (Unity engine), members of the navigation/world-lock lines: widths, colours and points held; draws nothing.
namespace UnityEngine
{
    public partial class LineRenderer
    {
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
    }
}
