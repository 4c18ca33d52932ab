// Stand-in for UnityEngine.InputSystem.XR.TrackedPoseDriver (Unity Input System package): copies the pose of its position/rotation actions to the transform.
namespace UnityEngine.InputSystem.XR
{
    public class TrackedPoseDriver : MonoBehaviour
    {
        public InputActionProperty positionInput;
        public InputActionProperty rotationInput;

        void Update()
        {
            if (positionInput.action != null) transform.localPosition = positionInput.action.ReadValue<Vector3>();
            if (rotationInput.action != null) transform.localRotation = rotationInput.action.ReadValue<Quaternion>();
        }
    }
}
