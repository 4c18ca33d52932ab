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

namespace UnityEngine.XR.Hands
{
    public enum XRHandJointID { Invalid = 0, Wrist = 1, Palm = 2, ThumbTip = 6, IndexTip = 11 }

    /// <summary>Which transform a skeleton driver moves for a hand joint.</summary>
    [System.Serializable]
    public class JointToTransformReference
    {
        public XRHandJointID xrHandJointID;
        public Transform jointTransform;
    }

    public partial class XRHandSkeletonDriver
    {
        public List<JointToTransformReference> jointTransformReferences = new List<JointToTransformReference>();
    }
}

namespace UnityEngine.XR.Hands.Samples.GestureSample
{
    /// <summary>Stand-in for the XR Hands sample's static hand gesture: its events fire when the host reports the pose (no hand tracking here).</summary>
    public class StaticHandGesture : MonoBehaviour
    {
        public XRHandTrackingEvents handTrackingEvents;
        public UnityEngine.UI.Image background;
        public UnityEngine.Events.UnityEvent gesturePerformed = new UnityEngine.Events.UnityEvent();
        public UnityEngine.Events.UnityEvent gestureEnded = new UnityEngine.Events.UnityEvent();
    }
}
