// Stand-in for UnityEngine.LineRenderer (Unity engine): holds points, colours and widths; nothing is drawn.
using System;

namespace UnityEngine
{
    public partial class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public float startWidth = 1f;
        public float endWidth = 1f;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }
}
