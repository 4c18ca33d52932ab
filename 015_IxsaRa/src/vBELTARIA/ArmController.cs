/*
 * Connects the IK target to the networked arm. When the IKTargetController on the same object
 * reports a new target position, and this client owns the arm in inverse mode, the IK solver is
 * asked for joint angles. A successful solution is sent through ArmMovementController and the
 * target position is remembered. A failure moves the target back to the last position that was
 * reached. Motor RPM, suction strength and the kinematic mode are held here as plain local fields.
 */
using TelneMex;
using Mechanics;
using UnityEngine;
using UnityEngine.Events;

namespace vBELTARIA
{
    public class ArmController : NetworkObject
    {
        /// <summary>
        /// The first instance to wake stays registered; later ones leave it unchanged.
        /// </summary>
        public static ArmController instance;

        public enum KinematicMode
        {
            Inverse,
            Forward
        }

        [SerializeField]
        private BELTARIA_IK ik;
        [SerializeField]
        private ArmMovementController movementCtrl;

        [SerializeField]
        GameObject ikTarget;
        [SerializeField]
        Vector3 ikTargetStartPos;
        private KinematicMode controlMode = KinematicMode.Inverse;

        private int motorRPM = 0;
        private int suctionStrength = 0;

        /// <summary>
        /// Positive infinity marks that no reachable position has been recorded yet.
        /// </summary>
        Vector3 lastReachableIKPos = Vector3.positiveInfinity;

        protected override void Awake()
        {
            if (instance == null)
                instance = this;

            base.Awake();

            
        }

        protected override void Start()
        {
            // Seeded from the IK component's position, and only when a target object is assigned.
            if(ikTarget != null)
                lastReachableIKPos = ik.transform.position;

            // Both task changes and task resets call ResetArm.
            TaskManager.instance.activeTaskChangedEvent.AddListener(ResetArm);
            TaskManager.instance.taskResetEvent.AddListener(ResetArm);

            base.Start();
        }

        protected override void OnEnable()
        {
            // Subscribed in OnEnable and removed in OnDisable so a disabled controller never
            // reacts; this needs an IKTargetController on the same object.
            GetComponent<IKTargetController>().ikPosHasChangedEvent.AddListener(UpdateArmPose);

            base.OnEnable();

        }
        protected override void OnDisable()
        {
            GetComponent<IKTargetController>().ikPosHasChangedEvent.RemoveListener(UpdateArmPose);

            base.OnDisable();
        }

        public void TakeOver()
        {
            TakeOwnership();
        }

        #region IK control
        public KinematicMode GetControlMode()
        {
            return controlMode;
        }

        public void SetControlMode(KinematicMode newMode)
        {
            controlMode = newMode;
        }

        public void SwitchControlMode()
        {
            // Flips between the two modes.
            if (controlMode == KinematicMode.Forward)
                controlMode = KinematicMode.Inverse;
            else
                controlMode = KinematicMode.Forward;
        }
        #endregion

        #region utility
        public void SetMotorRPM(int newRPM)
        {
            motorRPM = newRPM;
        }

        public int GetMotorRPM()
        {
            return motorRPM;
        }

        public void SetSuctionStrength(int newSuctionStrength)
        {
            suctionStrength = newSuctionStrength;
        }

        public int GetSuctionStrength()
        {
            return suctionStrength;
        }
        #endregion

        void UpdateArmPose()
        {
            // Non-owners and forward mode ignore target moves, so only the owner drives the arm
            // through IK.
            if (IsOwnedByMe() && controlMode == KinematicMode.Inverse)
                SetNozzlePoseByPosition(ikTarget.transform.position);
        }

        private bool SetNozzlePoseByPosition(Vector3 pos)
        {
            // Current angles are passed by ref; the solver replaces the array when it succeeds.
            float[] currentAngles = movementCtrl.GetCurrentAnglesArray();

           
            // The nozzle is always asked to hold angle zero.
            float nozzleAngle = 0.0f;

            if (ik.SetNozzlePose(pos, nozzleAngle, ref currentAngles))
            {
                System.Collections.Generic.List<float> currentAnglesList = new System.Collections.Generic.List<float>();
                foreach (var angle in currentAngles)
                {
                    currentAnglesList.Add(angle);
                }
                // Sent as a list through SetJointAngles, which takes ownership before writing the
                // synced angles.
                movementCtrl.SetJointAngles(currentAnglesList);

                lastReachableIKPos = ikTarget.transform.position;
                return true;
            }
            else
            {
                // Moves the target back to the last solved position so it stays where the arm can
                // follow.
                if(lastReachableIKPos != Vector3.positiveInfinity)
                    ikTarget.transform.position = lastReachableIKPos;

                return false;
            }
        }

        private void ResetArm()
        {
            
        }
    }
}
