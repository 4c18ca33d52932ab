/*
 * Lets a grabbable XR object snap onto SnapTarget points of other objects when it is released.
 * While the object is held, or alwaysShowPreview is set, each frame tests every owned target
 * against every registered target, keeps the best valid pair and poses a preview where the object
 * would land. On release, a valid pair rotates the object about its own target, moves it onto the
 * other target and connects both; otherwise connections that no longer pass the thresholds are
 * broken.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using VALTEZA.Core.Utility;
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit;

namespace IxsaRa.Interactables
{
    [RequireComponent(typeof(XRBaseInteractable))]
    public class SnapInteractableExtension : MonoBehaviour
    {
        [Header("Events")]
        public UnityEvent<SnapConnection> snapConnectionChanged = new UnityEvent<SnapConnection>();
        public UnityEvent snapped = new UnityEvent();
        public UnityEvent unsnapped = new UnityEvent();

        XRBaseInteractable interactable;

        [Tooltip("If empty, all SnapTargets in children will be used.")]
        public List<SnapTarget> ownedSnapTargets = new List<SnapTarget>();

        public GameObject snapFeedbackPrefab;
        private GameObject snapFeedbackInstance;
        private NetworkActiveState snapNetworkState;

        /// <summary>
        /// This is a struct, so assigning a working candidate to it copies the values, and later
        /// edits to the working copy do not leak in.
        /// </summary>
        SnapCandidate snapCandidate = new SnapCandidate { isValid = false };

        [Header("Debug")]
        [Tooltip("Set this true if you are debugging and wish to always see a snap preview while in Play mode")]
        public bool alwaysShowPreview;

        public bool verbose = false;

        /// <summary>
        /// Payload of snapConnectionChanged; otherSnapTarget is null when the own target was
        /// disconnected.
        /// </summary>
        [System.Serializable]
        public class SnapConnection
        {
            public SnapTarget ownSnapTarget;
            public SnapTarget otherSnapTarget;

            public SnapConnection(SnapTarget ownSnapTarget, SnapTarget connectedSnapTarget)
            {
                this.ownSnapTarget = ownSnapTarget;
                this.otherSnapTarget = connectedSnapTarget;
            }

            public static SnapConnection CreateEmpty()
            {
                return new SnapConnection(null, null);
            }

            public static SnapConnection CreateUnconnected(SnapTarget ownSnapTarget)
            {
                return new SnapConnection(ownSnapTarget, null);
            }
        }

        void Start()
        {
            interactable = GetComponent<XRBaseInteractable>();
            interactable.selectExited.AddListener(OnSelectExit);

            // Filled once, from active SnapTarget components on this object and its children;
            // targets added later are not tracked.
            if(ownedSnapTargets.Count == 0)
            {
                ownedSnapTargets.AddRange(GetComponentsInChildren<SnapTarget>());
            }

            InitializeSnapTargets();
        }

        private void OnDestroy()
        {
            GetComponent<XRBaseInteractable>().selectExited.RemoveListener(OnSelectExit);

            if (snapFeedbackInstance != null)
            {
                Destroy(snapFeedbackInstance);
            }
        }

        void Update()
        {
            // The candidate search and preview run only while the object is held, unless the debug
            // flag forces them, because each search walks all target pairs.
            if (!alwaysShowPreview && !interactable.isSelected)
            {
                return;
            }

            UpdateSnapCandidate();
            UpdateSnapFeedback();
        }

        private void OnSelectExit(SelectExitEventArgs arg0)
        {
            // Recomputing here uses the pose at the moment of release instead of the previous
            // frame's result.
            RemoveSnapFeedback();
            UpdateSnapCandidate();
            if (snapCandidate.isValid)
            {
                ExecuteSnap();
            }
            else
            {
                EvaluateUnsnapped();
            }
        }

        /// <summary>
        /// Only checks existing links: a pair that has drifted outside either threshold, or whose
        /// rotationSteps differ, is disconnected on both sides, while pairs still in range stay
        /// linked.
        /// </summary>
        private void EvaluateUnsnapped()
        {
            foreach(SnapTarget ownSnapTarget in ownedSnapTargets)
            {
                if (ownSnapTarget.connectedSnapTarget == null) continue;
                var snapCandidate = new SnapCandidate{ ownSnapTarget = ownSnapTarget, otherSnapTarget = ownSnapTarget.connectedSnapTarget, isValid = false };
                snapCandidate.Evaluate();
                if(!snapCandidate.isValid)
                {
                    //UnSnap
                    ownSnapTarget.connectedSnapTarget.Disconnect();
                    ownSnapTarget.Disconnect();
                }
            }
        }

        /// <summary>
        /// Each listener captures its own loop target, so the forwarded SnapConnection names the
        /// owned target that changed.
        /// </summary>
        private void InitializeSnapTargets()
        {
            foreach(SnapTarget snapTarget in ownedSnapTargets)
            {
                snapTarget.connectedSnapTargetChanged.AddListener(
                    delegate (SnapTarget connectedTarget) 
                    {
                        snapConnectionChanged?.Invoke(new SnapConnection(snapTarget, connectedTarget));
                        if (connectedTarget == null)
                        {
                            unsnapped?.Invoke();
                        }
                        else
                        {
                            snapped?.Invoke();
                        }

                        if(verbose)
                        {
                            string ownName = string.Format("{0}(ID:{1})", snapTarget.name, snapTarget.GetInstanceID());
                            string otherName = connectedTarget == null? 
                                "null" : 
                                string.Format("{0}(ID:{1})", connectedTarget.name, connectedTarget.GetInstanceID());
                            string snapState = connectedTarget == null ? "UNSNAPPED" : "SNAPPED";
                            Debug.Log(
                                string.Format("{0}(ID:{1}) >>> {2}: {3} -> {4}",
                                gameObject.name, GetInstanceID(), snapState, ownName, otherName), 
                                snapTarget
                            );
                        }
                    }
                );
                snapTarget.snapableRoot = this.transform;
            }
        }

        /// <summary>
        /// Rotation comes before translation: rotating about the own target leaves that target in
        /// place, so the position delta measured afterwards moves it exactly onto the other target.
        /// </summary>
        private void ExecuteSnap()
        {
            ApplySnapDirection(transform);
            ApplySnapPosition(transform);
            ApplySnapConnection();
        }

        private void ApplySnapPosition(Transform t)
        {
            t.position = t.position + snapCandidate.CalculateSnapPositionDelta();
        }

        private void ApplySnapDirection(Transform t)
        {
            // The pivot is the own target's world position, so that target does not move during
            // the rotation.
            Quaternion rotationDelta = snapCandidate.CalculateSnapRotationDelta();
            Vector3 pivotPoint = snapCandidate.ownSnapTarget.transform.position;
            RotateAroundPivot(t, pivotPoint, rotationDelta);
        }

        private void ApplySnapConnection()
        {
            // An already linked pair is left alone, so releasing it in place fires no change
            // events.
            if (snapCandidate.isConnected) return;
            // Frees the partner the own target had before; the own target's side is overwritten by
            // Connect.
            if (snapCandidate.ownSnapTarget.connectedSnapTarget != null)
            {
                snapCandidate.ownSnapTarget.connectedSnapTarget.Disconnect();
            }
            SnapTarget.Connect(snapCandidate.ownSnapTarget, snapCandidate.otherSnapTarget);
        }

        /// <summary>
        /// Turns both t's offset from the pivot and its orientation by the same world rotation.
        /// Example: pivot at the origin, t at (1,0,0) and 90° about up puts t at (0,0,-1).
        /// </summary>
        void RotateAroundPivot(Transform t, Vector3 pivotPoint, Quaternion rotation)
        {
            Vector3 pivotToMeDir = t.position - pivotPoint;
            Vector3 rotationDir = rotation * pivotToMeDir;
            t.position = pivotPoint + rotationDir;
            t.rotation = rotation * t.rotation;
        }

        private void UpdateSnapFeedback()
        {
            // Hiding the preview also marks the candidate invalid.
            if ((!alwaysShowPreview && !interactable.isSelected) || !snapCandidate.isValid)
            {
                DeactivateSnapFeedback();
                return;
            }

            // The preview is created on first need and reused; RemoveSnapFeedback destroys it on
            // release, so the next grab creates a new one.
            if (snapFeedbackInstance == null)
            {
                snapFeedbackInstance = Instantiate(snapFeedbackPrefab);
                snapNetworkState = snapFeedbackInstance.GetComponent<NetworkActiveState>();
            }

            SetSnapVisibilityState(true);
            // The preview starts at the held object's pose, so the same deltas, measured on the
            // real targets, put it where the object would land.
            snapFeedbackInstance.transform.position = this.transform.position;
            snapFeedbackInstance.transform.rotation = this.transform.rotation;
            ApplySnapDirection(snapFeedbackInstance.transform);
            ApplySnapPosition(snapFeedbackInstance.transform);
        }

        private void DeactivateSnapFeedback()
        {
            snapCandidate.isValid = false;
            if (snapFeedbackInstance != null)
            {
                SetSnapVisibilityState(false);
            }
        }

        private void RemoveSnapFeedback()
        {
            if (snapFeedbackInstance != null)
            {
                Destroy(snapFeedbackInstance);
            }
            snapFeedbackInstance = null;
        }

        private void SetSnapVisibilityState(bool enabled)
        {
            // With a NetworkActiveState on the preview, that component handles visibility; without
            // one only the renderers are toggled and the object stays active.
            if (snapNetworkState != null)
            {
                snapNetworkState.SetActive(enabled);
            }
            else
            {
                foreach (Renderer renderer in snapFeedbackInstance.GetComponentsInChildren<Renderer>())
                {
                    renderer.enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Rejects targets owned by this object, including the own target itself, and targets
        /// linked elsewhere. A target already linked to this own target stays eligible, so an
        /// existing connection can keep winning.
        /// </summary>
        private bool CanConnect(SnapTarget ownSnapTarget, SnapTarget otherSnapTarget)
        {
            if (ownedSnapTargets.Contains(otherSnapTarget)) return false;
            return !otherSnapTarget.isConnected || otherSnapTarget.connectedSnapTarget == ownSnapTarget;
        }

        /// <summary>
        /// A valid pair replaces the best so far when it is closer; when the distances agree within
        /// 0.001 the smaller angle wins. Example: best at 0.200 and 30°, a pair at 0.2005 and 10°
        /// replaces it, then one at 0.100 and 40° wins on distance.
        /// </summary>
        void UpdateSnapCandidate()
        {
            SnapCandidate candidate = new SnapCandidate { isValid = false };
            // Reset first so no stale result survives when no pair is valid.
            snapCandidate.isValid = false;

            foreach (SnapTarget ownSnapTarget in ownedSnapTargets)
            {
                foreach(SnapTarget otherSnapTarget in SnapTarget.allSnapTargets)
                {
                    if (!CanConnect(ownSnapTarget, otherSnapTarget)) continue;

                    candidate.ownSnapTarget = ownSnapTarget;
                    candidate.otherSnapTarget = otherSnapTarget;
                    candidate.Evaluate();

                    if (candidate.isValid)
                    {
                        if(!snapCandidate.isValid)
                        {
                            snapCandidate = candidate;
                        }
                        else
                        {
                            if(UtilityFunctions.Equals(snapCandidate.lastDistance, candidate.lastDistance, 0.001f))
                            {
                                if (Mathf.Abs(candidate.lastAngle) < Mathf.Abs(snapCandidate.lastAngle))
                                {
                                    snapCandidate = candidate;
                                }
                            }
                            else if(candidate.lastDistance < snapCandidate.lastDistance)
                            {
                                snapCandidate = candidate;
                            }
                        }                        
                    }
                }
            }           
        }

        /// <summary>
        /// Holds one pairing; lastDistance, lastAngle and isValid describe the current pair only
        /// after Evaluate has run.
        /// </summary>
        private struct SnapCandidate
        {
            public SnapTarget ownSnapTarget;
            public SnapTarget otherSnapTarget;
            public bool isValid;

            public float lastDistance { get; private set; }
            public float lastAngle { get; private set; }

            public bool isConnected { get { return ownSnapTarget.connectedSnapTarget == otherSnapTarget; } }

            public void Evaluate()
            {
                Vector3 ownPosition = ownSnapTarget.transform.position;
                Vector3 otherPosition = otherSnapTarget.transform.position;

                Vector3 ownForward = ownSnapTarget.transform.forward;
                // The other forward is reversed so an angle of 0 means the two targets face each
                // other.
                Vector3 otherForward = -otherSnapTarget.transform.forward;

                lastDistance = Vector3.Distance(ownPosition, otherPosition);
                // The stricter threshold of the two applies. Example: thresholds 1.0 and 0.5 with
                // the targets 0.6 apart fail.
                float distanceThreshold = Mathf.Min(ownSnapTarget.snapDistanceThreshold, otherSnapTarget.snapDistanceThreshold);

                lastAngle = Vector3.Angle(ownForward, otherForward);
                float angleThreshold = Mathf.Min(ownSnapTarget.snapAngleThreshold, otherSnapTarget.snapAngleThreshold);

                // Targets with different rotationSteps never pair, and both limits are strict, so
                // a distance exactly at the threshold fails.
                isValid = 
                    ownSnapTarget.rotationSteps == otherSnapTarget.rotationSteps &&
                    lastDistance < distanceThreshold &&
                    Mathf.Abs(lastAngle) < angleThreshold;
            }

            public Vector3 CalculateSnapPositionDelta()
            {
                return otherSnapTarget.transform.position - ownSnapTarget.transform.position;
            }

            /// <summary>
            /// Gives the rotation that turns the own target from its current orientation into the
            /// snapped one; applied to the root, it carries the whole object along.
            /// </summary>
            public Quaternion CalculateSnapRotationDelta()
            {
                Quaternion snappedRotation = CalculateSnappedTargetRotation();
                Quaternion ownRotation = ownSnapTarget.transform.rotation;
                return snappedRotation * Quaternion.Inverse(ownRotation);
            }

            private Quaternion CalculateSnappedTargetRotation()
            {
                // With zero or one step, the own target faces against the other target and keeps its up.
                if (ownSnapTarget.rotationSteps <= 1)
                {
                    return Quaternion.LookRotation(-otherSnapTarget.transform.forward, otherSnapTarget.transform.up);
                }

                // Measures how far the own up is turned from the other up about the facing axis,
                // then rounds it to the nearest multiple of 360/rotationSteps. Example: four steps
                // give 90° slots, so 70° becomes 90° and 40° becomes 0°.
                float upAngle = MathUtils.SignedAngle(otherSnapTarget.transform.up, ownSnapTarget.transform.up, -otherSnapTarget.transform.forward);
                float steps = 360f / ownSnapTarget.rotationSteps;

                Vector3 upDir = Quaternion.AngleAxis(-(Mathf.Round(upAngle / steps) * steps), otherSnapTarget.transform.forward) * otherSnapTarget.transform.up;

                Quaternion snappedRotation = Quaternion.LookRotation(-otherSnapTarget.transform.forward, upDir);
                return snappedRotation;
            }
        }
    }
}
