// Stand-in for UnityEngine.Camera.stereoTargetEye/ScreenToWorldPoint (Unity engine): eye mask held only; screen-to-world from the camera pose and perspective.
namespace UnityEngine
{
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public partial class Camera
    {
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;

        /// <summary>The world point pos.z in front of the camera under the screen pixel (pos.x, pos.y), from its pose and perspective.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 pos)
        {
            float x = (pos.x / Screen.width - rect.x) / rect.width * 2f - 1f;
            float y = (pos.y / Screen.height - rect.y) / rect.height * 2f - 1f;
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return transform.position + transform.TransformDirection(new Vector3(x * tan * aspect * pos.z, y * tan * pos.z, pos.z));
        }
    }
}
