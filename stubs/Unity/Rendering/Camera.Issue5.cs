// Stand-in for UnityEngine.Camera (Unity engine), members of the viewing/raycast area: render target, viewport rect, screen rays. Renders nothing.
using System.Linq;

namespace UnityEngine
{
    public partial class Camera
    {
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
    }
}
