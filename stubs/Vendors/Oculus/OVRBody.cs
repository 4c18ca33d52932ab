// Stand-in for OVR body tracking types (Meta OVR SDK): components with the skeleton types; no body tracking device.
public class OVRBody : UnityEngine.MonoBehaviour { }

public class OVRUnityHumanoidSkeletonRetargeter : UnityEngine.MonoBehaviour { }

public class OVRSkeleton : UnityEngine.MonoBehaviour
{
    public enum SkeletonType { None = -1, HandLeft = 0, HandRight = 1, Body = 2, FullBody = 3 }
}

public static class OVRPlugin
{
    public enum BodyJointSet { None = -1, UpperBody = 0, FullBody = 1 }
}
