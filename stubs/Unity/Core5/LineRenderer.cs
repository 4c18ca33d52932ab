// Stand-in for UnityEngine.LineRenderer (Unity engine): holds its points, colours and widths; draws nothing.
namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true;
        public bool loop;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public float widthMultiplier { get => startWidth; set { startWidth = value; endWidth = value; } }

        public int positionCount
        {
            get => points.Length;
            set { System.Array.Resize(ref points, Mathf.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < points.Length; i++) points[i] = positions[i];
        }
        public int GetPositions(Vector3[] positions)
        {
            int n = System.Math.Min(positions.Length, points.Length);
            System.Array.Copy(points, positions, n);
            return n;
        }
    }
}
