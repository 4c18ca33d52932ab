// Stand-in for UnityEngine.XR.Hands (XR Hands package): tracking events (handedness, the tracked flag the host sets), skeleton driver
// (joint references, root transform), hands and the hand subsystem whose joint poses and updates the host sets, gesture sample
// events; no hand tracking device.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.XR.Hands
{
    public partial class XRHandTrackingEvents : MonoBehaviour
    {
        public UnityEvent<bool> trackingChanged = new UnityEvent<bool>();
        public bool handIsTracked { get; private set; }

        public Handedness handedness = Handedness.Invalid;
        public BindableBool bindableHandIsTracked { get; } = new BindableBool();

        /// <summary>Host side: the hand starts or stops being tracked; the tracked flag and both change notices follow.</summary>
        public void SetTracked(bool tracked)
        {
            if (handIsTracked == tracked) return;
            handIsTracked = tracked;
            bindableHandIsTracked.Value = tracked;
            trackingChanged.Invoke(tracked);
        }
    }

    public partial class XRHandSkeletonDriver : MonoBehaviour
    {
        public XRHandTrackingEvents handTrackingEvents;

        public List<JointToTransformReference> jointTransformReferences = new List<JointToTransformReference>();

        public Transform rootTransform;
    }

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

    public enum XRHandJointID { Invalid = 0, Wrist = 1, Palm = 2, ThumbProximal = 4, ThumbTip = 6, IndexProximal = 8, IndexTip = 11, MiddleProximal = 13, MiddleTip = 16 }

    /// <summary>Which transform a skeleton driver moves for a hand joint.</summary>
    [System.Serializable]
    public class JointToTransformReference
    {
        public XRHandJointID xrHandJointID;
        public Transform jointTransform;
    }

    /// <summary>A tracked hand joint: its pose when the host has set one.</summary>
    public struct XRHandJoint
    {
        internal Pose? pose;
        public XRHandJointID id { get; internal set; }
        public bool TryGetPose(out Pose p) { p = pose ?? default; return pose.HasValue; }
    }

    /// <summary>A hand of the hand subsystem: joints by id (poses set by the host).</summary>
    public partial class XRHand
    {
        readonly Dictionary<XRHandJointID, Pose> poses = new Dictionary<XRHandJointID, Pose>();
        public XRHandJoint GetJoint(XRHandJointID id) => new XRHandJoint { id = id, pose = poses.TryGetValue(id, out Pose p) ? p : (Pose?)null };
        /// <summary>Host side: sets the pose a joint reports.</summary>
        public void SetJointPose(XRHandJointID id, Pose pose) => poses[id] = pose;

        public bool isTracked { get; set; }
    }

    /// <summary>Stand-in for the XR hand subsystem: no device; the host sets joint poses and raises an update.</summary>
    public class XRHandSubsystem
    {
        [System.Flags]
        public enum UpdateSuccessFlags { None = 0, LeftHandRootPose = 1, LeftHandJoints = 2, RightHandRootPose = 4, RightHandJoints = 8, All = 15 }
        public enum UpdateType { Dynamic = 0, BeforeRender = 1 }

        public XRHand leftHand { get; } = new XRHand();
        public XRHand rightHand { get; } = new XRHand();
        public event Action<XRHandSubsystem, UpdateSuccessFlags, UpdateType> updatedHands;

        /// <summary>Host side: reports a hand update as the device would.</summary>
        public void RaiseUpdate(UpdateSuccessFlags flags, UpdateType type = UpdateType.Dynamic) => updatedHands?.Invoke(this, flags, type);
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
