// Stand-in for UnityEngine.XR.Hands.XRHandSkeletonDriver (XR Hands package): the root transform of the driven skeleton, as set in the rig.
namespace UnityEngine.XR.Hands
{
    public partial class XRHandSkeletonDriver
    {
        public Transform rootTransform;
    }
}
