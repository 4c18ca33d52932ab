// Stand-in for XR Hands tracking-event members and TrackedPoseDriver tracking state (XR Hands / Input System packages): handedness and tracked flag held; no hand or controller device.
using System;
using System.Collections.Generic;

namespace UnityEngine.XR.Hands
{
    public enum Handedness { Invalid = 0, Left = 1, Right = 2 }

    /// <summary>A bool whose subscribers hear every change (and its value on subscribing).</summary>
    public class BindableBool
    {
        bool current;
        readonly List<Action<bool>> subscribers = new List<Action<bool>>();
        public bool Value
        {
            get => current;
            set { if (current == value) return; current = value; foreach (var s in subscribers.ToArray()) s(current); }
        }
        public void SubscribeAndUpdate(Action<bool> callback) { subscribers.Add(callback); callback(current); }
    }

    public partial class XRHandTrackingEvents
    {
        public Handedness handedness = Handedness.Invalid;
        public BindableBool bindableHandIsTracked { get; } = new BindableBool();
    }
}

namespace UnityEngine.InputSystem.XR
{
    public partial class TrackedPoseDriver
    {
        public InputActionProperty trackingStateInput;
    }
}
