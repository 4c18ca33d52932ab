// Stand-in for UnityEngine.XR.Hands.XRHandTrackingEvents (XR Hands package): the host (test) says when the hand is tracked.
namespace UnityEngine.XR.Hands
{
    public partial class XRHandTrackingEvents
    {
        /// <summary>Host side: the hand starts or stops being tracked; the tracked flag and both change notices follow.</summary>
        public void SetTracked(bool tracked)
        {
            if (handIsTracked == tracked) return;
            handIsTracked = tracked;
            bindableHandIsTracked.Value = tracked;
            trackingChanged.Invoke(tracked);
        }
    }
}
