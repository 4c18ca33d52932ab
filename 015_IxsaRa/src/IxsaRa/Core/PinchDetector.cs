/*
 * Turns right-hand tracking from the XR Hands subsystem into a pinch-driven pointer that drives a
 * remote input sender. Each hand update caches the index tip, thumb tip and wrist joints, compares
 * the tip distance with a threshold, and only on a change of pinch state sets the sender's
 * SelectDown and the line color. A line renderer draws a ray from the wrist to the midpoint of the
 * two tips. The pointer and the sender are shown only while the right hand is tracked and the
 * touch sender does not report being in range; these two flags are shared by the hand callback and
 * the touch listener. Every frame, Update also moves this object to the cached wrist pose.
 */
using UnityEngine.XR.Hands;
using UnityEngine;
using Futurus.RemoteInput;

namespace IxsaRa.Core
{
    public class PinchDetector : MonoBehaviour
    {
        /// <summary>
        /// Compared with the index-to-thumb tip distance using strict less-than, so exactly 0.02 m
        /// does not count as a pinch.
        /// </summary>
        [SerializeField]
        private float pinchThreshold = 0.02f; // Distance in meters
        [SerializeField] private GameObject debugSphere;
        [SerializeField] private bool debug = false;
        private bool isPinching = false;

        [SerializeField] private LineRenderer lineRenderer; // Line renderer for pinch visualization
        [SerializeField] private ExampleRemoteInputSender _sender;
        [SerializeField] private TouchRemoteInputSender _touchSender;
        private bool touchInRange = false;
        private bool handIsTracking = false;

        private Color pointerColor;
        private Color pointerDownColor;
        private XRHandSubsystem handSubsystem;
        private XRHandJoint indexTipJoint;
        private XRHandJoint thumbTipJoint;
        private XRHandJoint wristJoint;

        private void Start()
        {
            if(lineRenderer == null){
                lineRenderer = GetComponent<LineRenderer>();
            }
            pointerColor = lineRenderer.material.color;
            // Adds 0.2 to the red channel of the line's starting color to give the pressed color.
            pointerDownColor = lineRenderer.material.color + new Color(0.2f, 0f, 0f);

            if(_sender == null){
                _sender = GetComponent<ExampleRemoteInputSender>();
            }

            // The subsystem is read once from the active XR loader. If none is loaded, hand
            // updates never arrive, and Update never moves the object.
            handSubsystem = UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.activeLoader.GetLoadedSubsystem<XRHandSubsystem>();

            if (handSubsystem != null)
            {
                handSubsystem.updatedHands += UpdatedHands;
            }

            if (debugSphere != null)
            {
                debugSphere.SetActive(debug);
            }

            if (_touchSender != null)
            {
                // Touch range changes re-evaluate visibility using the last known tracking state,
                // so whichever event happens last decides.
                _touchSender.inRange.AddListener((range) =>
                {
                    touchInRange = range;
                    TogglePointer(handIsTracking && !touchInRange);
                });
            }
        }

        private void OnDestroy()
        {
            if (handSubsystem != null)
            {
                // Unsubscribing here matches the subscription in Start, so the subsystem does not
                // call back into a destroyed component.
                handSubsystem.updatedHands -= UpdatedHands;
            }
        }

        private void UpdatedHands(XRHandSubsystem subsystem, XRHandSubsystem.UpdateSuccessFlags successFlags, XRHandSubsystem.UpdateType updateType)
        {
            // Only the right hand's root pose flag counts as tracking; the left hand is ignored.
            bool tracking = (successFlags & XRHandSubsystem.UpdateSuccessFlags.RightHandRootPose) != 0;
            if (tracking != handIsTracking)
            {
                handIsTracking = tracking;
                // Tracking changes toggle the pointer only when a touch sender is assigned.
                // Without one, visibility is left to UpdateLineRenderer.
                if (_touchSender != null)
                {
                    TogglePointer(handIsTracking && !touchInRange);
                }
            }

            if (tracking)
            {
                indexTipJoint = subsystem.rightHand.GetJoint(XRHandJointID.IndexTip);
                thumbTipJoint = subsystem.rightHand.GetJoint(XRHandJointID.ThumbTip);
                wristJoint = subsystem.rightHand.GetJoint(XRHandJointID.Wrist);
                
                DetectPinch(indexTipJoint, thumbTipJoint);
            }
            else
            {
                // Losing tracking releases any active pinch so that SelectDown cannot stay true.
                SetPinchState(false);
            }
        }

        private void DetectPinch(XRHandJoint indexJoint, XRHandJoint thumbJoint)
        {
            if (indexJoint.TryGetPose(out Pose indexPose) && thumbJoint.TryGetPose(out Pose thumbPose))
            {
                // Example: tips 0.015 m apart are below the default 0.02 m threshold and count as
                // a pinch; 0.03 m does not.
                float distance = Vector3.Distance(indexPose.position, thumbPose.position);
                bool pinching = distance < pinchThreshold;
                SetPinchState(pinching);
                UpdateLineRenderer();

                if (debug && debugSphere != null)
                {
                    // The red channel equals the distance in meters, so the sphere is nearly black
                    // near the threshold and fully red at 1 m.
                    debugSphere.GetComponent<Renderer>().material.color = new Color(distance, 0f, 0f);
                }
            }
            else
            {
                SetPinchState(false);
            }
        }

        private void SetPinchState(bool pinching)
        {
            // Edge-triggered: repeated updates with the same state send nothing, so the sender
            // sees exactly one press and one release per pinch.
            if (pinching != isPinching)
            {
                isPinching = pinching;
                UpdateLineRenderer();
                if (isPinching)
                {
                    OnPinchStart();
                    PointerDownColor();
                }
                else
                {
                    OnPinchEnd();
                    PointerUpColor();
                }
            }
        }

        private void UpdateLineRenderer()
        {
            if (lineRenderer == null) return;

            // All three joints must resolve for the ray to show. Otherwise the line is hidden for
            // this update.
            if (wristJoint.TryGetPose(out Pose jointPose) && indexTipJoint.TryGetPose(out Pose indexTipPose) && thumbTipJoint.TryGetPose(out Pose thumbTipPose))
            {
                // The color is chosen from the current pinch state on every update, so it matches
                // what SetPinchState set.
                lineRenderer.material.color = isPinching? pointerDownColor : pointerColor;
                lineRenderer.positionCount = 2;
                lineRenderer.SetPosition(0, jointPose.position);
                lineRenderer.SetPosition(1, (Vector3.Lerp(thumbTipPose.position, indexTipPose.position, 0.5f)));
                // The line's visibility follows the same rule as TogglePointer, which keeps hand
                // updates from reshowing the line while touch input is in range.
                lineRenderer.enabled = handIsTracking && !touchInRange;
            }
            else
            {
                lineRenderer.enabled = false;
            }
        }

        private void OnPinchStart()
        {
            Debug.Log("Pinch started, interaction triggered.");
            // Actions to perform on pinch start
            Click_Performed(true);
        }

        private void OnPinchEnd()
        {
            Debug.Log("Pinch ended, interaction stopped.");
            // Actions to perform on pinch end
            Click_Performed(false);
        }

        private void Click_Performed(bool isPressed)
        {
            if(_sender != null){
                // The press is forwarded only as the sender's SelectDown flag. With no sender
                // assigned or found in Start, pinches change only the line's color.
                _sender.SelectDown = isPressed;
            }
        }

        private void PointerDownColor(){
            if(lineRenderer != null){
                lineRenderer.material.color = pointerDownColor;
            }
        }

        private void PointerUpColor(){
            if(lineRenderer != null){
                lineRenderer.material.color = pointerColor;
            }
        }

        private void TogglePointer(bool active){
            if(_sender != null){
                // Disabling the sender component, not just hiding the line, stops it from acting
                // while the touch sender is in range or the hand is untracked.
                _sender.enabled = active;
            }
            if(lineRenderer != null){
                lineRenderer.enabled = active;
            }
        }

        void Update()
        {
            // Uses the wrist joint cached by the last hand update and writes it to the local
            // transform, so this object follows the wrist between hand callbacks.
            if (handSubsystem != null && wristJoint.TryGetPose(out Pose jointPose))
            {
                transform.localPosition = jointPose.position;
                transform.localRotation = jointPose.rotation;
            }
        }


    }
}
