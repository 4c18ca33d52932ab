using UnityEngine;

namespace IxsaRa.Behavior
{
    /// <summary>
    /// Keeps this object's world rotation at the offset to the relative target it had at Start
    /// (or when the target was set), whatever its parents do.
    /// </summary>
    [DefaultExecutionOrder(802)]
    public class KeepRotationRelativeToTarget : MonoBehaviour
    {
        [SerializeField] private GameObject relativeTarget;

        private Quaternion relativeRotation = Quaternion.identity;
        private bool captured;

        public GameObject GetRelativeTarget() => relativeTarget;

        public void SetRelativeTarget(GameObject target)
        {
            relativeTarget = target;
            captured = false;
        }

        void Start()
        {
            Capture();
        }

        void LateUpdate()
        {
            if (relativeTarget == null) return;
            if (!captured) Capture();
            transform.rotation = relativeTarget.transform.rotation * relativeRotation;
        }

        private void Capture()
        {
            if (relativeTarget == null) return;
            relativeRotation = Quaternion.Inverse(relativeTarget.transform.rotation) * transform.rotation;
            captured = true;
        }
    }
}
