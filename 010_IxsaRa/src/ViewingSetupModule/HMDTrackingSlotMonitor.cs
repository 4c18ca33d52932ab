/*
 * Classifies a tracked hand controller or headset as untracked, static or active from a rolling
 * history of its local pose, and on top of that detects shake, hold-up and flip gestures. Each
 * Update first decides whether the device is tracked, then appends the current time, local
 * position and local rotation to three parallel lists that must stay index-aligned, trims entries
 * older than the history window and compares the mean per-sample movement with two pairs of
 * thresholds. The gesture detectors run only while the state is active and read the same history.
 * State changes and gestures are reported through UnityEvents, and the averaging getters expose
 * the history to other components.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace IxsaRa.ViewingSetupModule
{
    public class HMDTrackingSlotMonitor : MonoBehaviour
    {
        /// <summary>
        /// Selects the tracking check in Update: the hand types ask OVRInput whether that Touch
        /// controller is connected, and HMDHEAD reads the tracking-state action.
        /// </summary>
        public ControllerType controllerType = ControllerType.RIGHTHANDCONTROLLER;
        /// <summary>
        /// While this reference is unset, Update returns at once, so no history is recorded and no
        /// state or gesture is reported.
        /// </summary>
        public InputActionReference isTrackedIAR;
        public InputActionReference trackingStateIAR;

        [Header("Activity State Detection Settings")]
        public float movementHistoryTimerange = 10.0f;
        /// <summary>
        /// Translation thresholds are distances per sample in local units, and rotation thresholds
        /// are degrees per sample. Active needs both averages above the active thresholds, static
        /// needs both at or below the passive ones, and anything in between keeps the current
        /// state.
        /// </summary>
        public float transJitterPassiveStateThreshold = 0.0001f;
        public float transJitterActiveStateThreshold = 0.001f;
        public float rotJitterPassiveStateThreshold = 0.001f;
        public float rotJitterActiveStateThreshold = 0.01f;
        public float transDiffThreshold = 0.1f;
        public float rotDiffThreshold = 10.0f;

        [Header("Shake Gesture Settings")]
        public bool shakeGestureDetectionFlag = false;
        /// <summary>
        /// Window in seconds for counting direction reversals, and also the minimum gap between two
        /// shake events.
        /// </summary>
        private float shakeGestureDetectionTimeframe = 2.0f;
        private float shakeGestureMinSegmentLength = 0.02f; // min segment length [m]
        private float shakeGestureMinAngleDiff = 160.0f; // min angle [deg]

        [Header("Hold-Up Gesture Settings")]
        public bool holdUpGestureDetectionFlag = false;
        /// <summary>
        /// Compared with the y of the position in the viewing setup's local camera matrix, not with
        /// this transform.
        /// </summary>
        public float holdUpGestureHeightThreshold = 2.0f;

        [Header("Flip Gesture Settings")]
        public bool flipGestureDetectionFlag = false;
        /// <summary>
        /// Maximum seconds between tipping upside down and returning upright for a flip to count.
        /// </summary>
        public float flipGestureTimeThreshold = 1.0f;

        private InputAction isTrackedIA;
        private InputAction trackingStateIA;

        public ActivityType activityType = ActivityType.STATIC;
        /// <summary>
        /// Index i in this list and the two history lists below always describes one sample, so
        /// entries are added, removed and cleared in all three together.
        /// </summary>
        private List<float> timeStampList = new List<float>();
        private List<Vector3> positionHistoryList = new List<Vector3>();
        private List<Quaternion> rotationHistoryList = new List<Quaternion>();

        private float shakeGestureInvokeTime = 0;
        /// <summary>
        /// Disarmed after a shake fires and re-armed only once the reversal count drops to one or
        /// less, so one continuous shake yields one event.
        /// </summary>
        private bool shakeGestureInvokeReadyFlag = true;
        private bool holdUpGestureAboveThresholdFlag = false;

        /// <summary>
        /// 0 means waiting while upright, and 1 means the device turned upside down at
        /// flippedDownTime.
        /// </summary>
        private int rotationState = 0;
        private float flippedDownTime = 0;

        /// <summary>
        /// OFF and Unknown share UNTRACKED's value, so they compare equal to it.
        /// </summary>
        public enum ActivityType { UNTRACKED, STATIC, ACTIVE, OFF = UNTRACKED, Unknown = UNTRACKED };

        public UnityEvent<ActivityType> activityTypeChangedEvent = new UnityEvent<ActivityType>();
        public UnityEvent shakeGestureEvent = new UnityEvent();
        public UnityEvent flipGestureEvent = new UnityEvent();
        public UnityEvent holdUpGestureEvent = new UnityEvent();

        public enum ControllerType { RIGHTHANDCONTROLLER, LEFTHANDCONTROLLER, HMDHEAD};

        private void Awake()
        {
            if(isTrackedIAR != null)
            {
                isTrackedIA = isTrackedIAR.action;
            }
            if(trackingStateIAR != null)
            {
                trackingStateIA = trackingStateIAR.action;
            }
        }

        private void Update()
        {
            if(isTrackedIAR == null)
            {
                return;
            }

            // The HMDHEAD branch treats any tracking-state value above zero as tracked.
            if ((controllerType == ControllerType.LEFTHANDCONTROLLER && OVRInput.IsControllerConnected(OVRInput.Controller.LTouch)) ||
                (controllerType == ControllerType.RIGHTHANDCONTROLLER && OVRInput.IsControllerConnected(OVRInput.Controller.RTouch)) ||
                (controllerType == ControllerType.HMDHEAD && trackingStateIA.ReadValue<int>() > 0))
            {
                timeStampList.Add(Time.time);
                positionHistoryList.Add(this.transform.localPosition);
                rotationHistoryList.Add(this.transform.localRotation);
                // The list cannot be empty here because a sample was just added, so the trim can
                // safely read the first entry.
                RemoveOldMovementHistoryEntries(Time.time, ref timeStampList, ref positionHistoryList, ref rotationHistoryList);

                float transJitterAverage = CalcTranslationJitterAverage();
                float rotJitterAverage = CalcRotationJitterAverage();
           
                // Example: a translation average of 0.0005 lies between 0.0001 and 0.001, so
                // neither branch runs and the previous state is kept.
                if (transJitterAverage > transJitterActiveStateThreshold && rotJitterAverage > rotJitterActiveStateThreshold)
                {
                    SetActivityType(ActivityType.ACTIVE);
                }
                else if (transJitterAverage <= transJitterPassiveStateThreshold && rotJitterAverage <= rotJitterPassiveStateThreshold)
                {
                    SetActivityType(ActivityType.STATIC);
                }
            }
            else
            {
                SetActivityType(ActivityType.UNTRACKED);
            }

            if (activityType == ActivityType.ACTIVE && shakeGestureDetectionFlag)
            {
                ShakeGestureDetection();
            }

            if (activityType == ActivityType.ACTIVE && holdUpGestureDetectionFlag)
            {
                HoldUpGestureDetection();
            }

            if (activityType == ActivityType.ACTIVE && flipGestureDetectionFlag)
            {
                FlipGestureDetection();
            }
        }

        /// <summary>
        /// Drops the oldest sample of all three lists and recurses until the oldest sample is
        /// within the window. The newest sample has age zero, so the recursion stops before the
        /// lists are empty. The ref parameters refer to the same field lists.
        /// </summary>
        private void RemoveOldMovementHistoryEntries(float time, ref List<float> timeStampList, ref List<Vector3> positionHistoryList, ref List<Quaternion> rotationHistoryList)
        {
            if(time - timeStampList[0] > movementHistoryTimerange)
            {
                timeStampList.RemoveAt(0);
                positionHistoryList.RemoveAt(0);
                rotationHistoryList.RemoveAt(0);
                
                RemoveOldMovementHistoryEntries(time, ref timeStampList, ref positionHistoryList, ref rotationHistoryList);
            }
        }

        /// <summary>
        /// Returns early on an unchanged type so the event fires only on transitions. Entering
        /// UNTRACKED clears the history so poses from before the loss are not averaged with new
        /// ones.
        /// </summary>
        private void SetActivityType(ActivityType type)
        {
            if (type == activityType)
            {
                return;
            }

            this.activityType = type;

            if (activityType == ActivityType.UNTRACKED)
            {
                timeStampList.Clear();
                positionHistoryList.Clear();
                rotationHistoryList.Clear();
            }

            activityTypeChangedEvent.Invoke(activityType);
        }

        /// <summary>
        /// Mean distance between consecutive positions; for positions 0, 0.01 and 0.03 along x it
        /// gives (0.01 + 0.02) / 2 = 0.015. With fewer than two samples it returns 0, which counts
        /// as static.
        /// </summary>
        private float CalcTranslationJitterAverage()
        {
            //calc mean difference between all position history transform entries
            float posJitter = 0;

            if (positionHistoryList.Count <= 1)
            {
                return posJitter;
            }

            for (int i = 0; i < positionHistoryList.Count - 1; i++)
            {
                posJitter += (positionHistoryList[i + 1] - positionHistoryList[i]).magnitude;
            }

            return posJitter / (positionHistoryList.Count - 1);
        }

        /// <summary>
        /// Mean angle in degrees of the relative rotation between consecutive samples, taken from
        /// ToAngleAxis; returns 0 with fewer than two samples.
        /// </summary>
        private float CalcRotationJitterAverage()
        {
            //calc mean difference between all rotation history transform entries
            float rotJitter = 0;

            if (rotationHistoryList.Count <= 1)
            {
                return rotJitter;
            }

            for (int i = 0; i < rotationHistoryList.Count - 1; i++)
            {
                float a1Deg; Vector3 a1Axis;
                (Quaternion.Inverse(rotationHistoryList[i + 1]) * rotationHistoryList[i]).ToAngleAxis(out a1Deg, out a1Axis);
                rotJitter += a1Deg;
            }

            return rotJitter / (rotationHistoryList.Count - 1);
        }

        /// <summary>
        /// Net distance from the oldest to the newest sample; 0 with fewer than two samples.
        /// </summary>
        private float CalcAbsTranslationDiff()
        {
            if(positionHistoryList.Count <= 1)
            {
                return 0;
            }

            return (positionHistoryList[0] - positionHistoryList[rotationHistoryList.Count - 1]).magnitude;
        }

        /// <summary>
        /// Angle in degrees of the rotation between the newest and oldest samples.
        /// </summary>
        private float CalcAbsRotationDiff()
        {
            if (rotationHistoryList.Count <= 1)
            {
                return 0;
            }

            float rotDiff;
            Vector3 tmp;
            (Quaternion.Inverse(rotationHistoryList[rotationHistoryList.Count - 1]) * rotationHistoryList[0]).ToAngleAxis(out rotDiff, out tmp);

            return rotDiff;
        }

        /// <summary>
        /// Mean of the positions no older than timerange seconds, or of all positions when
        /// timerange is null. Returns null when no sample qualifies, for example after tracking
        /// loss has cleared the history.
        /// </summary>
        public Vector3? GetAveragePosition(float? timerange = null)
        {
            Vector3 avgp = Vector3.zero;

            int c = 0;
            for (int i = 0; i < positionHistoryList.Count; i++)
            {
                float tst = Time.time - timeStampList[i];
                if (timerange != null && tst > timerange.GetValueOrDefault())
                {
                    continue;
                }

                avgp += positionHistoryList[i];
                c++;
            }

            if (c > 0)
            {
                return avgp / c;
            }

            return null;
        }


        /// <summary>
        /// Folds the qualifying samples with pairwise Slerp at 0.5, so later samples weigh more.
        /// For three samples q0, q1 and q2 the weights are about 1/4, 1/4 and 1/2. Returns null
        /// when no sample qualifies.
        /// </summary>
        public Quaternion? GetAverageRotation(float? timerange = null)
        {
            Quaternion? avgq = null;

            for (int i = 0; i < rotationHistoryList.Count; i++)
            {
                float tst = Time.time - timeStampList[i];
                if (timerange != null && tst > timerange.GetValueOrDefault())
                {
                    continue;
                }

                if (avgq == null)
                {
                    avgq = rotationHistoryList[i];
                }
                else
                {
                    avgq = Quaternion.Slerp(avgq.Value, rotationHistoryList[i], 0.5f);
                }
            }

            return avgq;
        }

        /// <summary>
        /// Walks the samples from the last two seconds and splits the path into segments longer
        /// than 2 cm. It counts a reversal each time a new segment points more than 160 degrees
        /// away from the previous one. Four or more reversals fire the event, subject to the re-arm
        /// flag and a two-second gap.
        /// </summary>
        private void ShakeGestureDetection()
        {
            Vector3? previousP = null, segmentStartP = null, lastSegmentDir = null;

            int c = 0;
            for (int i = 0; i < positionHistoryList.Count; i++)
            {
                if (Time.time - timeStampList[i] > shakeGestureDetectionTimeframe)
                {
                    continue;
                }

                if(previousP == null)
                {
                    previousP = positionHistoryList[i];
                    continue;
                }

                if(segmentStartP == null)
                {
                    // The first segment starts only once the position has moved more than the
                    // minimum length from the first sample in the window.
                    if((positionHistoryList[i] - previousP.Value).magnitude > shakeGestureMinSegmentLength)
                    {
                        segmentStartP = positionHistoryList[i];
                        lastSegmentDir = segmentStartP - previousP;
                    }

                    continue;
                }

                // Each later segment closes when the current sample is more than the minimum
                // length from the segment start. Its direction is compared with the previous
                // segment, and it then becomes the previous segment.
                if( (positionHistoryList[i] - segmentStartP.Value).magnitude > shakeGestureMinSegmentLength)
                {
                    Vector3 segmentDir = positionHistoryList[i] - segmentStartP.Value;
                    if(Vector3.Angle(lastSegmentDir.Value, segmentDir) > shakeGestureMinAngleDiff)
                    {
                        c++;
                    }

                    previousP = segmentStartP.Value;
                    segmentStartP = positionHistoryList[i];
                    lastSegmentDir = segmentStartP - previousP;
                }
            }

            // After a hit the method returns, so the re-arm check below cannot undo the disarm in
            // the same frame.
            if(c >= 4)
            {
                if (shakeGestureInvokeReadyFlag && Time.time - shakeGestureInvokeTime > shakeGestureDetectionTimeframe)
                {
                    shakeGestureInvokeReadyFlag = false;

                    shakeGestureInvokeTime = Time.time;
                    Debug.Log("Shake Gesture: " + shakeGestureInvokeTime.ToString());
                    shakeGestureEvent.Invoke();
                }

                return;
            }

            // Counts of two or three leave the flag as it is, which gives hysteresis between
            // firing and re-arming.
            if(c <= 1)
            {
                if (shakeGestureInvokeReadyFlag == false)
                {
                    shakeGestureInvokeReadyFlag = true;
                }
            }
        }

        /// <summary>
        /// Uses a two-step state machine on the tilt of the viewing setup's local camera matrix.
        /// Tipping past 150 degrees from up records the time, and returning within 30 degrees of up
        /// inside flipGestureTimeThreshold checks how the device turned. The result comes from the
        /// history sample at the halfway point of the flip.
        /// </summary>
        private void FlipGestureDetection()
        {

            Matrix4x4 trackingCS2viewingCS = ViewingSetupManager.instance.GetViewingSetup().GetLocalCameraMatrix();
            float angle = Vector3.Angle(Vector3.up, trackingCS2viewingCS.rotation * Vector3.up);
            
            if(angle < 30)
            {
                if(rotationState == 1)
                {
                    if(Time.time - flippedDownTime < flipGestureTimeThreshold)
                    {
                        for(int i=0; i < rotationHistoryList.Count; i++)
                        {
                            // Finds the first sample newer than the midpoint of the flip. Example:
                            // flipped down at 10.0 s and upright at 10.6 s gives a cutoff of 10.6
                            // - 0.3 = 10.3 s.
                            if (timeStampList[i] > Time.time - (Time.time - flippedDownTime) * 0.5)
                            {
                                Vector3 v = rotationHistoryList[i] * Vector3.up;
                                v = Quaternion.Inverse(this.transform.localRotation) * v;
                                // The up vector of that sample is expressed in the current local
                                // frame, and the event fires only when it leans more along local x
                                // than along local z.
                                if(Mathf.Abs(v.x) > Mathf.Abs(v.z))
                                {
                                    Debug.Log("Flip Gesture!");
                                    flipGestureEvent.Invoke();
                                }

                                break;
                            }
                        }
                    }

                    // Resets on every return to upright, even when the flip took too long.
                    rotationState = 0;
                }
            }
            else if(angle > 150 && rotationState == 0)
            {
                flippedDownTime = Time.time;

                rotationState = 1;
            }
        }

        /// <summary>
        /// Edge-triggered: fires once when the camera height rises above the threshold and re-arms
        /// only after it falls back to or below it.
        /// </summary>
        private void HoldUpGestureDetection()
        {
            bool check = ViewingSetupManager.instance.GetViewingSetup().GetLocalCameraMatrix().GetPosition().y > holdUpGestureHeightThreshold;
            if (check)
            {
                if(holdUpGestureAboveThresholdFlag == false)
                {
                    holdUpGestureAboveThresholdFlag = true;
                    holdUpGestureEvent.Invoke();
                }
            }
            else if(holdUpGestureAboveThresholdFlag)
            {
                holdUpGestureAboveThresholdFlag = false;
            }
        }
    }

}
