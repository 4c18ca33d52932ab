// Stand-in for UnityEngine.LineRenderer (Unity engine): holds its points; nothing is drawn.
namespace UnityEngine
{
    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public int positionCount { get => points.Length; set => System.Array.Resize(ref points, value); }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < points.Length && i < positions.Length; i++) points[i] = positions[i]; }
        public Vector3 GetPosition(int index) => points[index];
    }
}
