using System;
using UnityEngine;

namespace IxsaRa.UISlots
{
    [DefaultExecutionOrder(1000)] // late so camera is final this frame
    public class FollowView : MonoBehaviour
    {
        [SerializeField]
        Vector3 targetOffsetVec = Vector3.forward * 2f;        // e.g. 2m forward from head
        [SerializeField]
        Vector3 targetOffsetScale = Vector3.one;
        [Header("Target")]
        [SerializeField]
        Camera targetCamera;

        [Header("Smoothing")]
        [SerializeField, Range(0.1f, 20f)] float positionSmoothing = 3f; // higher = snappier
        [SerializeField, Range(0.1f, 20f)] float rotationSmoothing = 6f; // rad/s-like speed


        [SerializeField] FollowPolicy followPolicy;
        [Header("Behavior")]
        [SerializeField] bool faceCamera = true;          // keep UI facing the view

        [SerializeField] Vector3 negativeExtents = new Vector3(-0.5f, -0.5f, -0.5f); // Half-size of the box in each axis
        [SerializeField] Vector3 positiveExtents = new Vector3(0.5f, 0.5f, 0.5f); // Half-size of the box in each axis

        [SerializeField] float slowInOutDuration = 0.75f;

        bool outOfBounds = false;
        float slowInStartTime;
        float slowOutStartTime;
        bool slowInActive;
        bool slowOutActive;

        public enum FollowPolicy
        {
            RAPID,      // UI instantly follows camera movement.
            TOLERANT    // UI follows camera movement only if it moves a certain amount. Slow in/out transition.
        }

        void Awake()
        {
            if (!targetCamera) targetCamera = Camera.main;
        }

        void OnEnable()
        {
            if (!targetCamera) return;

            var scale = targetCamera.transform.lossyScale.x;
            // Only camera yaw places the panel, so looking up or down keeps it level in front;
            // offset scales with the rig's lossy scale.
            transform.position = targetCamera.transform.position + Quaternion.Euler(0, targetCamera.transform.eulerAngles.y, 0) * targetOffsetVec * scale;
            if (faceCamera) transform.rotation = Quaternion.LookRotation(targetCamera.transform.position - transform.position, Vector3.up);
            transform.localScale = targetOffsetScale * scale;
        }

        void LateUpdate()
        {
            if (!targetCamera) return;

            // Unscaled time keeps following while the game is paused; the floor avoids a zero
            // step.
            var dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);                // use unscaled time
            var scale = targetCamera.transform.lossyScale.x;

            Quaternion targetYawRot = Quaternion.Euler(0, targetCamera.transform.eulerAngles.y, 0);      // UI is placed partially oriented toward the user
            Vector3 goalPos = targetCamera.transform.position + targetYawRot * targetOffsetVec * scale;

            if (followPolicy == FollowPolicy.RAPID)     // follow in any case
            {
                // use inactive speed for position and rotation.
                float posAlpha = 1f - Mathf.Exp(-positionSmoothing * dt);
                // Exponential smoothing: alpha is frame-rate independent; at smoothing 3 and dt
                // 0.016 about 4.7% of the gap closes per frame.
                transform.position = Vector3.Lerp(transform.position, goalPos, posAlpha);

                if (faceCamera)
                {
                    var lookAtCameraRot = Quaternion.LookRotation(targetCamera.transform.position - transform.position, Vector3.up);
                    float rotAlpha = 1f - Mathf.Exp(-rotationSmoothing * dt);
                    transform.rotation = Quaternion.Slerp(transform.rotation, lookAtCameraRot, rotAlpha);
                }
            }
            else if (followPolicy == FollowPolicy.TOLERANT)     // follow with slow in and slow out
            {
                // Extents are in the goal's yaw frame, so the tolerance box turns with the user's
                // heading.
                bool newOutOfBounds = !IsPointInsideAsymmetricRotatedBox(transform.position, goalPos, targetYawRot, negativeExtents * scale, positiveExtents * scale);
                if (outOfBounds && !newOutOfBounds)
                {
                    // Re-entering the box starts a slow-out ramp; leaving it starts a slow-in
                    // ramp.
                    slowOutStartTime = Time.unscaledTime;
                }
                else if (!outOfBounds & newOutOfBounds)
                {
                    slowInStartTime = Time.unscaledTime;
                }
                outOfBounds = newOutOfBounds;

                // Ramps last slowInOutDuration and only apply in the matching bounds state, so
                // only one can be active.
                slowOutActive = Time.unscaledTime - slowOutStartTime < slowInOutDuration && !outOfBounds;
                slowInActive = Time.unscaledTime - slowInStartTime < slowInOutDuration && outOfBounds;

                if (outOfBounds || slowInActive || slowOutActive)
                {
                    // use active speed for position and rotation.
                    float posAlpha = 1f - Mathf.Exp(-positionSmoothing * dt);
                    if (slowOutActive)
                    {
                        // Slow-out fades speed linearly from full to zero; at 0.375 s of 0.75 s
                        // the alpha is halved.
                        posAlpha *= 1.0f - (Time.unscaledTime - slowOutStartTime) / slowInOutDuration;  // speed at beginning of transition
                    }
                    else if (slowInActive)
                    {
                        // Slow-in raises speed linearly from zero to full over the same duration.
                        posAlpha *= (Time.unscaledTime - slowInStartTime) / slowInOutDuration;          // speed at end of transition
                    }
                    transform.position = Vector3.Lerp(transform.position, goalPos, posAlpha);

                    if (faceCamera)
                    {
                        var lookAtCameraRot = Quaternion.LookRotation(targetCamera.transform.position - transform.position, Vector3.up);
                        float rotAlpha = 1f - Mathf.Exp(-rotationSmoothing * dt);
                        if (slowOutActive)
                        {
                            rotAlpha *= 1.0f - (Time.unscaledTime - slowOutStartTime) / slowInOutDuration;  // speed at beginning of transition
                        }
                        else if (slowInActive)
                        {
                            rotAlpha *= (Time.unscaledTime - slowInStartTime) / slowInOutDuration;          // speed at end of transition
                        }
                        transform.rotation = Quaternion.Slerp(transform.rotation, lookAtCameraRot, rotAlpha);
                    }
                }
            }

            // Scale is set every frame regardless of policy, tracking rig scale changes
            // immediately.
            transform.localScale = targetOffsetScale * scale;
        }

        /// <summary>
        /// Bounds are inclusive and may be asymmetric; a point on a face counts as inside.
        /// </summary>
        bool IsPointInsideAsymmetricRotatedBox(Vector3 point, Vector3 center, Quaternion rotation, Vector3 negativeExtents, Vector3 positiveExtents)
        {
            // Transform the point into the box's local space
            Vector3 localPoint = Quaternion.Inverse(rotation) * (point - center);

            // Check if the point is within asymmetric bounds for each axis
            return localPoint.x >= negativeExtents.x && localPoint.x <= positiveExtents.x &&
                   localPoint.y >= negativeExtents.y && localPoint.y <= positiveExtents.y &&
                   localPoint.z >= negativeExtents.z && localPoint.z <= positiveExtents.z;
        }

        // --- API ---
        public void SetCamera(Camera camera) => targetCamera = camera;
    }
}
