// Stand-in for UnityEngine.InputSystem.XR.TrackedPoseDriver (Unity Input System package): copies the pose of its position/rotation
// actions to the transform when the input is updated, before the frame's Update calls (as the Input System does); tracking state held.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem.XR
{
    public partial class TrackedPoseDriver : MonoBehaviour
    {
        static readonly List<TrackedPoseDriver> active = new List<TrackedPoseDriver>();
        static TrackedPoseDriver()
        {
            Player.BeforeUpdate += () => { foreach (var d in active.ToArray()) if (d != null) d.ApplyPose(); };
            Player.ResetHooks += () => active.Clear();
        }

        public InputActionProperty positionInput;
        public InputActionProperty rotationInput;

        void OnEnable() => active.Add(this);
        void OnDisable() => active.Remove(this);

        void ApplyPose()
        {
            if (positionInput.action != null) transform.localPosition = positionInput.action.ReadValue<Vector3>();
            if (rotationInput.action != null) transform.localRotation = rotationInput.action.ReadValue<Quaternion>();
        }

        public InputActionProperty trackingStateInput;
    }
}
