// Stand-in for UnityEngine.Camera (Unity engine): holds its settings (render target, viewport rect, stereo eye mask); Camera.main is the
// first active camera tagged MainCamera; screen rays and screen-to-world from the camera pose and perspective, pixel size from
// Screen, mono view (no XR device), camera listing. Renders nothing.
using System;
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

        public RenderTexture targetTexture;
        public DepthTextureMode depthTextureMode;
        public bool allowHDR = true;
        public bool allowMSAA = true;
        public bool stereoEnabled => false;
        /// <summary>Normalised viewport rectangle.</summary>
        public Rect rect = new Rect(0, 0, 1, 1);

        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();

        public int pixelWidth => (int)(Screen.width * rect.width);
        public int pixelHeight => (int)(Screen.height * rect.height);

        /// <summary>Nothing is drawn; the target keeps its (blank) content.</summary>
        public void RenderWithShader(Shader shader, string replacementTag) { }

        /// <summary>Ray from the camera through a screen pixel, from the camera pose and its perspective settings.</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float x = (pos.x / Screen.width - rect.x) / rect.width * 2f - 1f;
            float y = (pos.y / Screen.height - rect.y) / rect.height * 2f - 1f;
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3(x * tan * aspect, y * tan, 1f);
            return new Ray(transform.position, transform.TransformDirection(local).normalized);
        }

        public enum StereoscopicEye { Left = 0, Right = 1 }

        public Matrix4x4 GetStereoProjectionMatrix(StereoscopicEye eye) => projectionMatrix;
        public Matrix4x4 GetStereoViewMatrix(StereoscopicEye eye) => worldToCameraMatrix;

        // Fills cameras with the enabled cameras of the scene; throws when the array is too small, like Unity.
        public static int GetAllCameras(Camera[] cameras)
        {
            var all = Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
            if (all.Length > cameras.Length) throw new ArgumentException("Camera array is too small");
            Array.Copy(all, cameras, all.Length);
            return all.Length;
        }

        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;

        /// <summary>The world point pos.z in front of the camera under the screen pixel (pos.x, pos.y), from its pose and perspective.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 pos)
        {
            float x = (pos.x / Screen.width - rect.x) / rect.width * 2f - 1f;
            float y = (pos.y / Screen.height - rect.y) / rect.height * 2f - 1f;
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return transform.position + transform.TransformDirection(new Vector3(x * tan * aspect * pos.z, y * tan * pos.z, pos.z));
        }

        /// <summary>Nothing is drawn; the target texture keeps its (blank) content.</summary>
        public void Render() { }
    }

    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    [System.Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2 }
}
