using UnityEngine;

namespace LayerControl
{
    /// <summary>
    /// Keeps a panel in front of the viewer: each frame it moves smoothly toward a point at a fixed
    /// distance along the camera's forward direction, turned to face the camera. SnapToTarget jumps there
    /// at once.
    /// </summary>
    public class FollowGaze : MonoBehaviour
    {
        [SerializeField] private Transform target;
        [SerializeField] private float distance = 2f;
        [SerializeField] private float verticalOffset = 0f;
        [SerializeField] private float followSpeed = 3f;

        private Transform Target
        {
            get
            {
                if (target == null && Camera.main != null)
                {
                    target = Camera.main.transform;
                }
                return target;
            }
        }

        public void SnapToTarget()
        {
            if (Target == null)
            {
                return;
            }

            transform.SetPositionAndRotation(TargetPosition(), TargetRotation());
        }

        private void LateUpdate()
        {
            if (Target == null)
            {
                return;
            }

            // Unscaled time, so the panel keeps following while the game is paused for loading.
            float t = 1f - Mathf.Exp(-followSpeed * Time.unscaledDeltaTime);
            transform.position = Vector3.Lerp(transform.position, TargetPosition(), t);
            transform.rotation = Quaternion.Slerp(transform.rotation, TargetRotation(), t);
        }

        private Vector3 TargetPosition()
        {
            Vector3 forward = Vector3.ProjectOnPlane(Target.forward, Vector3.up);
            if (forward.sqrMagnitude < 1e-6f)
            {
                forward = Target.up;
            }
            return Target.position + forward.normalized * distance + Vector3.up * verticalOffset;
        }

        private Quaternion TargetRotation()
        {
            Vector3 direction = TargetPosition() - Target.position;
            return Quaternion.LookRotation(direction, Vector3.up);
        }
    }
}
