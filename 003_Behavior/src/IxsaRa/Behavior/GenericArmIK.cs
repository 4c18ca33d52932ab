using System.Collections.Generic;
using Mechanics;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Behavior
{
    /// <summary>
    /// Cyclic-coordinate-descent IK over a chain of JointControls. jointObjs runs from the base to
    /// the tip; the last object is the end effector. Each frame every joint (tip first) turns about
    /// its axis so the tip points at the target (ikTarget plus ikTargetOffset in the target's
    /// space), within the joint's limits. With firstJointHorizontal the first joint only yaws: its
    /// angle is set directly from the target's bearing, measured from forwardVector in its
    /// parent's horizontal plane (its JointControl axis should be up).
    /// </summary>
    public class GenericArmIK : MonoBehaviour
    {
        public UnityEvent IKSetupDoneEvent = new UnityEvent();

        [SerializeField] private GameObject ikTarget;
        [SerializeField] private Vector3 ikTargetOffset;
        [SerializeField] private bool firstJointHorizontal;
        [SerializeField] private List<GameObject> jointObjs = new List<GameObject>();
        [SerializeField] private Vector3 forwardVector = Vector3.forward;
        [SerializeField] private int iterations = 10;

        private List<JointControl> joints = new List<JointControl>();

        public GameObject GetIKTarget() => ikTarget;
        public void SetIKTarget(GameObject target) { ikTarget = target; }
        public Vector3 GetIKTargetOffset() => ikTargetOffset;
        public void SetIKTargetOffset(Vector3 offset) { ikTargetOffset = offset; }
        public bool GetFirstJointHorizontal() => firstJointHorizontal;
        public void SetFirstJointHorizontal(bool horizontal) { firstJointHorizontal = horizontal; }
        public IEnumerable<GameObject> GetJointObjs() => jointObjs;
        public void SetJointObjs(List<GameObject> objs) { jointObjs = objs; SetupJoints(); }
        public Vector3 GetForwardVector() => forwardVector;
        public void SetForwardVector(Vector3 forward) { forwardVector = forward; }

        void Start()
        {
            SetupJoints();
            IKSetupDoneEvent.Invoke();
        }

        private void SetupJoints()
        {
            joints.Clear();
            foreach (GameObject go in jointObjs)
            {
                joints.Add(go != null ? go.GetComponent<JointControl>() : null);
            }
        }

        void LateUpdate()
        {
            if (ikTarget == null || jointObjs.Count < 2 || joints.Count != jointObjs.Count) return;
            Solve(ikTarget.transform.TransformPoint(ikTargetOffset));
        }

        public void Solve(Vector3 targetPos)
        {
            Transform tip = jointObjs[jointObjs.Count - 1].transform;
            int first = 0;
            if (firstJointHorizontal && joints[0] != null)
            {
                AimHorizontally(joints[0], targetPos);
                first = 1;
            }
            for (int it = 0; it < iterations; it++)
            {
                for (int i = jointObjs.Count - 2; i >= first; i--)
                {
                    JointControl joint = joints[i];
                    if (joint == null || joint.GetAxis() == Vector3.zero) continue;
                    Transform jt = joint.transform;
                    Vector3 worldAxis = jt.TransformDirection(joint.GetAxis()).normalized;
                    Vector3 toTip = Vector3.ProjectOnPlane(tip.position - jt.position, worldAxis);
                    Vector3 toTarget = Vector3.ProjectOnPlane(targetPos - jt.position, worldAxis);
                    if (toTip.sqrMagnitude < 1e-8f || toTarget.sqrMagnitude < 1e-8f) continue;
                    float delta = Vector3.SignedAngle(toTip, toTarget, worldAxis);
                    joint.SetAngle(joint.GetAngle() + delta);
                }
            }
        }

        private void AimHorizontally(JointControl joint, Vector3 targetPos)
        {
            Transform jt = joint.transform;
            Transform space = jt.parent;
            Vector3 localTarget = space != null ? space.InverseTransformPoint(targetPos) - jt.localPosition : targetPos - jt.position;
            Vector3 flatTarget = new Vector3(localTarget.x, 0, localTarget.z);
            Vector3 flatForward = new Vector3(forwardVector.x, 0, forwardVector.z);
            if (flatTarget.sqrMagnitude < 1e-8f || flatForward.sqrMagnitude < 1e-8f) return;
            joint.SetAngle(Vector3.SignedAngle(flatForward, flatTarget, Vector3.up));
        }
    }
}
