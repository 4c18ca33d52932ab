/*
 * Turns controller input into arm commands every frame. Button presses go to ArmController or are
 * raised as UnityEvents for motor, suction and mode changes. In forward mode the joint axes are
 * smoothed into per-joint running means and passed to MoveJoint; in inverse mode the axes move the
 * IK target. Any movement needs an active motor, a held enable button and ownership of the arm. A
 * collision stops forward movement until the collision count returns to zero or all axes go idle.
 * Smoothing delays start from a default and are replaced by values from the scene database once
 * they arrive.
 */
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Core;
using System.Collections.Generic;

namespace vBELTARIA
{
    /// <summary>
    /// Containers for the database's arm parameters; only the first entry's segmentDelay list is
    /// used.
    /// </summary>
    [System.Serializable]
    public class BELTARIAArmParameterList
    {
        public List<BELTARIAArmParameter> list;
    }

    [System.Serializable]
    public class BELTARIAArmParameter
    {
        public List<float> segmentDelay;
    }

    public class ArmInputAdapter : MonoBehaviour
    {
        /// <summary>
        /// The first instance to wake stays registered.
        /// </summary>
        public static ArmInputAdapter instance;

        public UnityEvent switchKinematicMode = new();

        public UnityEvent switchToForward = new();
        public UnityEvent switchToInverse = new();

        public UnityEvent startMotor = new();
        public UnityEvent stopMotor = new();

        public UnityEvent startSuction = new();
        public UnityEvent stopSuction = new();

        public UnityEvent suctionLow = new();
        public UnityEvent suctionMedium = new();
        public UnityEvent suctionHigh = new();

        #region helper for input
        VRSP_Controls input;

        /// <summary>
        /// Sets the size of the smoothing arrays and the number of joints driven, index by index.
        /// </summary>
        int inputCount = 6;

        [SerializeField]
        ArmController armController;

        [SerializeField]
        IKTargetController armIKController;

        [SerializeField]
        Mechanics.ArmMovementController armMovementController;

        /// <summary>
        /// Cleared when a collision is reported, and set again when the count returns to zero or
        /// every movement axis reads zero.
        /// </summary>
        bool armMovable = true;

        MachineStates machineStates;

        /// <summary>
        /// Per-joint smoothed input; reset to zero whenever movement stops so it starts fresh.
        /// </summary>
        float[] runningInputValues; // gets a running mean of each joints input per frame
        float[] currentInputValues;

        [SerializeField]
        private float defaultInputDelay;
        float[] segmentInputDelay;
        #endregion
        private void Awake()
        {
            if (instance == null)
                instance = this;

            input = new VRSP_Controls();
            input.Enable();

            runningInputValues = new float[inputCount];
            currentInputValues = new float[inputCount];
            // Runs in Awake; the database answer may arrive later and then overwrites the
            // defaults.
            LoadArmSegmentDelay();
        }

        private void Start()
        {
            // These instances are read in Start, not Awake, so their own Awake has already run.
            CollisionControl.instance.totalCollisionCounterChanged.AddListener(ArmCollided);

            machineStates = MachineStates.instance;

        }

        void Update()
        {
            // Movement is handled before this frame's button actions.
            ReadArmMovementInput();

            if(input.ArmActions.TakeOver.WasPressedThisFrame())
            {
                armController.TakeOver();
            }

            if (input.ArmActions.SwitchKinematicMode.WasPressedThisFrame())
            {
                armController.SwitchControlMode();
            }

            if (input.ArmActions.SwitchToForward.WasPressedThisFrame())
            {
                switchToForward.Invoke();
            }

            if (input.ArmActions.SwitchToInverse.WasPressedThisFrame())
            {
                switchToInverse.Invoke();
            }

            if (input.ArmActions.StartMotor.WasPressedThisFrame())
            {
                // The motor starts only if the arm lock is granted, and the task manager is locked
                // along with it.
                armController.Lock(_locked =>
                {
                    if (_locked)
                    {
                        TaskManager.instance.Lock();
                        startMotor.Invoke();
                    }
                });
            }

            if (input.ArmActions.StopMotor.WasPressedThisFrame())
            {
                // Stopping releases both locks and raises stopMotor without checking whether they
                // were held.
                armController.Unlock();
                TaskManager.instance.Unlock();
                stopMotor.Invoke();
            }

            if (input.ArmActions.StartSuction.WasPressedThisFrame())
            {
                startSuction.Invoke();
            }

            if (input.ArmActions.StopSuction.WasPressedThisFrame())
            {
                stopSuction.Invoke();
            }

            // Two buttons select three suction levels: right alone gives low, left alone high, and
            // both medium. Each is raised on every frame the buttons are held.
            if (!input.ArmActions.SuctionModeLeft.inProgress && input.ArmActions.SuctionModeRight.inProgress)
            {
                suctionLow.Invoke();
            }

            if (!input.ArmActions.SuctionModeRight.inProgress && input.ArmActions.SuctionModeLeft.inProgress)
            {
                suctionHigh.Invoke();
            }

            if (input.ArmActions.SuctionModeLeft.inProgress && input.ArmActions.SuctionModeRight.inProgress)
            {
                suctionMedium.Invoke();
            }
        }

        public void EnableInput(bool inputEnabled)
        {
            if(inputEnabled)
            {
                input.Enable();
            }
            else
            {
                input.Disable();
            }
        }

        private void ArmCollided (int count)
        {
            armMovable = (count == 0);
        }

        private void ReadArmMovementInput()
        {
            if (input.ArmActions.MoveJoint0.ReadValue<float>() == 0.0f &&
               input.ArmActions.MoveJoint1.ReadValue<float>() == 0.0f &&
               input.ArmActions.MoveJoint2.ReadValue<float>() == 0.0f &&
               input.ArmActions.MoveJoint3.ReadValue<float>() == 0.0f &&
               input.ArmActions.MoveJoint4.ReadValue<float>() == 0.0f &&
               input.ArmActions.MoveJoint5.ReadValue<float>() == 0.0f &&
               input.IKTargetActions.MoveForwardsBackwards.ReadValue<float>() == 0.0f &&
               input.IKTargetActions.MoveRightLeft.ReadValue<float>() == 0.0f &&
               input.IKTargetActions.MoveUpDown.ReadValue<float>() == 0.0f)
            {
                // Idle sticks re-enable movement even while a collision is still counted.
                armMovable = true;
            }

            // Every path that does not move the arm clears the running means, so stale input does
            // not resume later.
            if (machineStates.Motor_On.isActive)
            {
                if (input.General.EnableArmMovement.IsPressed() && armController.IsOwnedByMe())
                {
                    if (armController.GetControlMode() == ArmController.KinematicMode.Forward)
                    {
                        currentInputValues[0] = input.ArmActions.MoveJoint0.ReadValue<float>();
                        // JointAltHold switches channels: released, the sticks drive joints 0, 1,
                        // 3 and 4; held, they drive 0, 2, 4 and 5.
                        currentInputValues[1] = input.ArmActions.JointAltHold.IsPressed() ? 0.0f : input.ArmActions.MoveJoint1.ReadValue<float>();

                        currentInputValues[2] = input.ArmActions.JointAltHold.IsPressed() ? input.ArmActions.MoveJoint2.ReadValue<float>() : 0.0f;
                        currentInputValues[3] = input.ArmActions.JointAltHold.IsPressed() ? 0.0f : input.ArmActions.MoveJoint3.ReadValue<float>();

                        currentInputValues[4] = input.ArmActions.MoveJoint4.ReadValue<float>();
                        currentInputValues[5] = input.ArmActions.JointAltHold.IsPressed() ? input.ArmActions.MoveJoint5.ReadValue<float>() : 0.0f;


                        UpdateArmForwardMovement();
                    }
                    else
                    {
                        //set running mean to 0 so it can be restarted on switch back to forward kin
                        for (int i = 0; i < inputCount; i++)
                        {
                            runningInputValues[i] = 0.0f;
                        }
                        UpdateArmIKMovement();
                    }
                }
                else
                {
                    for (int i = 0; i < inputCount; i++)
                    {
                        runningInputValues[i] = 0.0f;
                    }
                }
            }
            else
            {
                for (int i = 0; i < inputCount; i++)
                {
                    runningInputValues[i] = 0.0f;
                }
            }
        }

        private void UpdateArmForwardMovement()
        {
            if (armMovable == false)
            {
                // A collision clears the smoothing and sends no joint movement this frame.
                for (int i = 0; i < inputCount; i++)
                {
                    runningInputValues[i] = 0.0f;
                }
                return;
            }

            for (int i = 0; i < inputCount; i++)
            {
                // Time-weighted mean: with delay 0.2, a frame time of 0.02 and an input of 1 from
                // rest, the value goes 0.091, then 0.174; a delay of 0 passes the input through
                // unchanged.
                runningInputValues[i] = (currentInputValues[i] * Time.deltaTime + (runningInputValues[i]*segmentInputDelay[i])) / (segmentInputDelay[i] + Time.deltaTime);
            }

            for (int i = 0; i < inputCount; i++)
            {
                // MoveJoint scales again by joint speed and frame time, and ignores zero values.
                armMovementController.MoveJoint(i, runningInputValues[i]);
            }
        }

        private void UpdateArmIKMovement()
        {
            // The IK target gets raw axis values with no smoothing.
            armIKController.MoveForwardsBackwards(input.IKTargetActions.MoveForwardsBackwards.ReadValue<float>());
            armIKController.MoveLeftRight(input.IKTargetActions.MoveRightLeft.ReadValue<float>());
            armIKController.MoveUpDown(input.IKTargetActions.MoveUpDown.ReadValue<float>());
        }

        void LoadArmSegmentDelay()
        {
            // Defaults are filled first, so joints missing from the database keep them.
            segmentInputDelay = new float[inputCount];
            for (int i = 0; i < inputCount; i++)
            {
                segmentInputDelay[i] = defaultInputDelay;
            }

            // Path built from the active scene's id; the callback receives either a result or an
            // error.
            ApplicationManager.instance.database.AccessGetList< BELTARIAArmParameterList>("/scenes/" + SceneManager.instance.GetActiveSceneDescription().id + "/things/beltariaArmParameter/", (BELTARIAArmParameterList _result, string _error) =>
            {
                if (_error != null)
                {
                    Debug.Log("error loading beltaria arm parameter: " + _error);
                    return;
                }
                // A null or empty result keeps the defaults.
                if (_result == null || _result.list.Count == 0) //use default
                {
                    return;
                }
                else
                {
                    var data = _result.list[0];
                    Debug.Log("BELTARIAArmParameterList " + _result.list.Count + " segmentDelay " + data.segmentDelay.Count);
                    // Copies only as many as both sides have; four stored delays leave joints 4
                    // and 5 on the default.
                    for (int i = 0; i < Mathf.Min(inputCount, data.segmentDelay.Count); i++)
                    {
                        segmentInputDelay[i] = data.segmentDelay[i];
                    }
                }
            });
        }
    }
}
