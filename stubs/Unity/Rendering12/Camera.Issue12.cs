// Stand-in for UnityEngine.Camera.stereoTargetEye (Unity engine): which headset eyes the camera renders to, held only.
namespace UnityEngine
{
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public partial class Camera
    {
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;
    }
}
