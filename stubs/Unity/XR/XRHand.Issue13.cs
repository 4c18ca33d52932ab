// Stand-in for UnityEngine.XR.Hands.XRHand (XR Hands package): the tracked flag, set by the host.
namespace UnityEngine.XR.Hands
{
    public partial class XRHand
    {
        public bool isTracked { get; set; }
    }
}
