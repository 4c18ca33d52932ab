/*
 * Turns this object about one local axis so that it follows a target. At start it records the
 * direction from an offset object to the target, expressed in the frame of a chosen local object.
 * Every frame it measures that direction again and takes the signed angle between the two around
 * the axis. It then writes that angle as this object's local rotation. Setters let the importer
 * wire up the target, offset, local object and axis before the first Update runs.
 */
using UnityEngine;

namespace IxsaRa.Behavior
{
    [DefaultExecutionOrder(801)]
    public class AlignRotationToTarget : MonoBehaviour
    {
        [SerializeField] private bool debug;
        [SerializeField] private GameObject alignmentTargetGO;
        [SerializeField] private GameObject offsetTransformGO;
        [SerializeField] private GameObject localTransformGO;
        [SerializeField] private Vector3 localRotationAxis;

        /// <summary>
        /// Direction to the target at capture time, in localTransformGO's frame; every later angle
        /// is measured from it.
        /// </summary>
        private Vector3 startVecToTarget;
        private bool startVecCaptured;
        // Start is called before the first frame update
        void Start()
        {
            SetStartRotation();
        }

        // Update is called once per frame
        void Update()
        {
            RotateToAlign();
        }

        public GameObject GetAlignmentTarget() => alignmentTargetGO;
        public void SetAlignmentTarget(GameObject target)
        {
            alignmentTargetGO = target;
        }

        public GameObject GetOffset() => offsetTransformGO;
        public void SetOffset(GameObject offsetGO)
        {
            offsetTransformGO = offsetGO;
        }

        public GameObject GetLocal() => localTransformGO;
        public void SetLocalGO(GameObject local)
        {
            localTransformGO = local;
        }

        public Vector3 GetLocaRotationAxis() => localRotationAxis;
        public void SetLocalAxis(Vector3 axis)
        {
            localRotationAxis = axis;
        }

        private void SetStartRotation()
        {
            if (alignmentTargetGO == null) return;
            if(offsetTransformGO == null)
            {
                // Falls back to this object when no offset object is set, so the measurement
                // starts from here.
                offsetTransformGO = gameObject;
            }
            // Multiplying by the matrix turns the Vector3 into a Vector4 with w 0, so only
            // rotation and scale apply and the difference is treated as a direction, not a point.
            startVecToTarget = localTransformGO.transform.worldToLocalMatrix * (alignmentTargetGO.transform.position - offsetTransformGO.transform.position);
            startVecCaptured = true;
        }

        public void RotateToAlign()
        {
            if(alignmentTargetGO == null || localRotationAxis == Vector3.zero)
            {
                return;
            }
            if (!startVecCaptured)
            {
                // Captures late when Start ran without a target, so a target assigned afterwards
                // still gets a reference direction.
                SetStartRotation();
            }
            Vector3 newVecToTarget = localTransformGO.transform.worldToLocalMatrix * (alignmentTargetGO.transform.position - offsetTransformGO.transform.position);
            
            // Example: axis (0,1,0), a start vector along +x and a new one along -z give 90
            // degrees.
            float angle = Vector3.SignedAngle(startVecToTarget, newVecToTarget, localRotationAxis);
            if (debug)
            {
                Debug.DrawRay(offsetTransformGO.transform.position, localTransformGO.transform.localToWorldMatrix * startVecToTarget, Color.green, Time.deltaTime);
                Debug.DrawRay(offsetTransformGO.transform.position, localTransformGO.transform.localToWorldMatrix * newVecToTarget, Color.red, Time.deltaTime);

                Debug.Log("angle of obj " + transform.name + " - " + angle);
            }

            // The angle is spread over the axis components, so axis (0,1,0) and 90 degrees give
            // Euler(0, 90, 0); a non-unit axis scales the turn.
            transform.localRotation = Quaternion.Euler(localRotationAxis.x * angle, localRotationAxis.y * angle, localRotationAxis.z *angle);
        }
    }
}
