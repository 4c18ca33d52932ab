// Stand-in for XR Plug-in Management, OpenXR settings and legacy SpatialTracking (Unity XR packages): loader state and settings holders; no device.
using UnityEngine.StandIn;

namespace UnityEngine.XR.Management
{
    public partial class XRManagerSettings
    {
        public bool isInitializationComplete { get; private set; }
        public void InitializeLoaderSync() => isInitializationComplete = true;

        /// <summary>No XR loader is active without a device; the host sets one for a stand-in device.</summary>
        public XRLoader activeLoader { get; set; }
    }

    public class XRGeneralSettings
    {
        static XRGeneralSettings instance;
        static XRGeneralSettings() { Player.ResetHooks += () => instance = null; }
        public static XRGeneralSettings Instance => instance ?? (instance = new XRGeneralSettings());
        public XRManagerSettings Manager { get; } = new XRManagerSettings();
    }
}

namespace UnityEngine.XR.OpenXR
{
    public class OpenXRSettings
    {
        public static bool AllowRecentering { get; private set; }
        public static void SetAllowRecentering(bool allowRecentering, float floorOffset = 1.5f) => AllowRecentering = allowRecentering;
    }
}

namespace UnityEngine.SpatialTracking
{
    /// <summary>Legacy pose driver: the device pose is not available here, so it leaves the transform as it is.</summary>
    public class TrackedPoseDriver : MonoBehaviour { }
}
