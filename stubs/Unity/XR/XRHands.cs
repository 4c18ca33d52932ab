// Stand-in for UnityEngine.XR.Hands (XR Hands package): tracking-event source and skeleton driver as plain holders; no hand tracking device.
using UnityEngine.Events;

namespace UnityEngine.XR.Hands
{
    public class XRHandTrackingEvents : MonoBehaviour
    {
        public UnityEvent<bool> trackingChanged = new UnityEvent<bool>();
        public bool handIsTracked { get; private set; }
    }

    public class XRHandSkeletonDriver : MonoBehaviour
    {
        public XRHandTrackingEvents handTrackingEvents;
    }
}
