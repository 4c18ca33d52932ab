/*
 * Rotates a knob about a fixed axis by following where a pointing ray hits a plane through the
 * knob, turning it each frame by the signed angle that hit point sweeps around the centre. The ray
 * comes from the controller's forward direction, or from a hand's pointing matrix when the
 * controller sits under an InputAdapterHMDHand. Enable must come first: it takes the network lock,
 * stores the controller and shows a guide line, and disabling releases the lock and forgets the
 * last hit. Listeners receive the active state, each per-frame angle difference, and a notice
 * whenever the rotation actually changes.
 */
using UnityEngine;
using TelneMex;

namespace IxsaRa.Core
{
    public class RotationKnobHandle : MonoBehaviour
    {
        public Vector3 planeNormal = Vector3.up;
        public float minRadius = 0.03f;
        public Vector2 minMaxAngle = Vector2.zero;
        public bool useConstraints;

        private bool enabledFlag;
        /// <summary>
        /// Hit point from the previous frame; null on the first frame after enabling, which only
        /// records it.
        /// </summary>
        private Vector3? pointLF;


        public UnityEngine.Events.UnityEvent<bool> isActiveEvent = new UnityEngine.Events.UnityEvent<bool>();
        public UnityEngine.Events.UnityEvent transformChangedEvent = new UnityEngine.Events.UnityEvent();
        public UnityEngine.Events.UnityEvent<float> diffAngleEvent = new UnityEngine.Events.UnityEvent<float>();
        GameObject controller;
        LineRenderer lineRenderer;


        public NetworkObject networkObj;

        private void Awake()
        {
            lineRenderer = gameObject.AddComponent<LineRenderer>();
            lineRenderer.startWidth = 0.005f;
            lineRenderer.endWidth = 0.01f;
            lineRenderer.enabled = false;
            if (CameraRaycastObjectRegistration.instance != null)
                CameraRaycastObjectRegistration.instance.RegisterObject(gameObject, true);

            // Falls back to a NetworkTransformLinkObject on the same object when no networkObj was
            // assigned.
            if (networkObj == null)
                networkObj = GetComponent<NetworkTransformLinkObject>();
        }

        void Update()
        {
            if (enabledFlag)
            {
                var pointWS = GetIntersectionPointOnHelperPlane(new Ray(controller.transform.position, controller.transform.forward));

                var ips = controller.GetComponentInParent<IxsaRa.InputSystem.InputAdapterHMDHand>();
                if (ips != null)
                {
                    var mat = ips.GetFingerPairProximalPointingMatrix(0);
                    pointWS = GetIntersectionPointOnHelperPlane(new Ray(mat.GetPosition(), mat.rotation * Vector3.forward));
                }


                if (pointLF == null)
                {
                    pointLF = pointWS;
                    return;
                }

                var planeNormalWS = planeNormal;

                var pointWSDir = pointWS - transform.position;
                var pointLFDir = pointLF.Value - transform.position;
                pointLF = pointWS;
                // Signed angle about planeNormal from last frame's hit direction to this one; hits
                // at 0° and then 10° around the knob give 10.
                float signedDiffAngle = Vector3.SignedAngle(pointLFDir, pointWSDir, planeNormalWS);

                // Hits closer than minRadius to the centre do not turn the knob, because there a
                // tiny hand movement swings the angle widely.
                if (pointWSDir.magnitude >= minRadius)
                {
                    var lr = (transform.localRotation * Quaternion.AngleAxis(signedDiffAngle, planeNormalWS));
                    if (useConstraints)
                    {
                        // With constraints, the result becomes the unsigned 0–180° angle between
                        // forward and the new forward, clamped to minMaxAngle; 120° with limits
                        // (0, 90) is rebuilt as a 90° rotation about planeNormal.
                        signedDiffAngle = Vector3.Angle(Vector3.forward, lr * Vector3.forward);
                        signedDiffAngle = Mathf.Clamp(signedDiffAngle, minMaxAngle.x, minMaxAngle.y);
                        lr = Quaternion.AngleAxis(signedDiffAngle, planeNormalWS);
                    }
                    pointWSDir = transform.localRotation * Vector3.forward;
                    // cs measures how far the candidate rotation is from the current one; it is
                    // sent every frame, but the rotation and the change event happen only when it
                    // is non-zero.
                    var cs = Vector3.SignedAngle(lr * Vector3.forward, pointWSDir, planeNormalWS);
                    diffAngleEvent.Invoke(cs);
                    if (cs != 0)
                    {
                        transform.localRotation = lr;
                        transformChangedEvent.Invoke();
                    }
                }

                lineRenderer.SetPositions(new Vector3[] { transform.position, pointWS });
                if (pointWSDir.magnitude >= minRadius)
                    lineRenderer.material.color = Color.green;
                else
                    lineRenderer.material.color = Color.red;
            }
        }

        public void Enable(bool flag, GameObject controller = null)
        {
            if (flag)
            {
                // If the lock cannot be taken, nothing changes and no event fires.
                if (!networkObj.Lock())
                    return;
            }
            else
            {
                networkObj.Unlock();
            }

            enabledFlag = flag;
            this.controller = controller;
            lineRenderer.enabled = enabledFlag;
            if (!enabledFlag)
                pointLF = null;
            isActiveEvent.Invoke(enabledFlag);
        }

        Vector3 GetPlaneNormal(Vector3 normal)
        {
            return transform.rotation * normal;
        }

        /// <summary>
        /// Plane.Raycast gives a negative distance for a hit behind the ray and 0 when the ray is
        /// parallel, and the point is still taken from that distance.
        /// </summary>
        Vector3 GetIntersectionPointOnHelperPlane(Ray ray)
        {
            Plane plane = new Plane(GetPlaneNormal(planeNormal), transform.position);
            float distance = 0;
            plane.Raycast(ray, out distance);
            return ray.GetPoint(distance);
        }

    }
}
