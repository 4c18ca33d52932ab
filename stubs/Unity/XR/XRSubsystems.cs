// Stand-in for UnityEngine.XR / SubsystemManager (Unity engine XR module): no XR device is attached, so no input subsystem exists unless
// the host adds one, and the display subsystem reports no refresh rate.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.XR
{
    public class XRInputSubsystem
    {
#pragma warning disable CS0067 // raised by a device; none is attached
        public event Action<XRInputSubsystem> trackingOriginUpdated;
#pragma warning restore CS0067
    }

    public class XRDisplaySubsystem
    {
        /// <summary>No headset is attached: no refresh rate.</summary>
        public bool TryGetDisplayRefreshRate(out float refreshRate) { refreshRate = 0; return false; }
    }
}

namespace UnityEngine
{
    public static class SubsystemManager
    {
        static readonly List<object> subsystems = new List<object>();
        static SubsystemManager() { Player.ResetHooks += () => subsystems.Clear(); }

        /// <summary>Host side: attaches a subsystem (e.g. an XRInputSubsystem).</summary>
        public static void AddSubsystem(object subsystem) => subsystems.Add(subsystem);

        public static void GetSubsystems<T>(List<T> result)
        {
            result.Clear();
            foreach (var s in subsystems) if (s is T t) result.Add(t);
        }
    }
}
