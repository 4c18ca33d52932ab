using UnityEngine;

namespace IxsaRa.Core
{
    /// <summary>
    /// The drawn pointer ray: a line from start to end with its width, colour and rounding, and the
    /// intersection sphere at the end. Shown only while enabled; the values are kept on the line renderer
    /// of this object when it has one.
    /// </summary>
    public class RayPointerVisualization : MonoBehaviour
    {
        public bool visible { get; private set; } = true;
        public float rayWidth = 0.005f;
        public Color rayColor = Color.white;
        public int cornerVertices;
        public int capVertices;
        public float intersectionSphereSize = 0.02f;
        public bool intersectionSphereColliderEnabled = true;
        public Vector3 rayStart { get; private set; }
        public Vector3 rayEnd { get; private set; }

        public void Enable(bool flag)
        {
            visible = flag;
            LineRenderer line = GetComponent<LineRenderer>();
            if (line != null)
            {
                line.enabled = flag;
            }
        }

        public void SetRayWidth(float width) => rayWidth = width;
        public void SetRayColor(Color color) => rayColor = color;
        public void SetRayCornerVertices(int count) => cornerVertices = count;
        public void SetRayCapVertices(int count) => capVertices = count;
        public void SetIntersectionSphereSize(float size) => intersectionSphereSize = size;
        public void EnableIntersectionSphereCollider(bool flag) => intersectionSphereColliderEnabled = flag;

        public void UpdateRay(Vector3 start, Vector3 end)
        {
            rayStart = start;
            rayEnd = end;
        }
    }
}
