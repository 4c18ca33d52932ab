// Stand-in for UnityEngine.Camera (Unity engine): holds its settings; Camera.main is the first active camera tagged MainCamera. Renders nothing.
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        public int cullingMask = -1;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);

        public float aspect = 16f / 9f;

        /// <summary>Unity's camera space looks down -Z, so the view matrix flips Z of the camera's local space.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        Matrix4x4? customProjection;
        /// <summary>Perspective from the settings unless a projection was set (as Unity allows, e.g. off-axis).</summary>
        public Matrix4x4 projectionMatrix
        {
            get => customProjection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => customProjection = value;
        }

        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
    }
}
