/*
 * Turns a pointing ray into a lever rotation: while enabledFlag is set, Update projects the
 * controller ray, or a tracked hand's pointing ray, onto a plane through the handle and measures
 * the signed angle from originVector around planeNormal. If the hit is at least minRadius from the
 * pivot, it takes ownership, sets the local rotation and draws a guide line. Enable locks or
 * unlocks the network object and forwards the state to pieMenu. Awake reads the plane axes from
 * pieMenu, so pieMenu must be set by then.
 */
using UnityEngine;
using IxsaRa.InputSystem;
using IxsaRa.Behavior;
using TelneMex;
using UnityEngine.Events;

namespace IxsaRa.Core
{
    public class RotationLeverHandle : NetworkObject
    {
        public bool useConstraints = false;
        public Vector3 planeNormal = Vector3.up;
        public float minRadius = 0.03f;
        public Vector2 minMaxAngle = Vector2.zero;
        [HideInInspector] public global::PieMenu pieMenu = null;
        public UnityEvent<bool> isActiveEvent = new UnityEvent<bool>();
        public UnityEvent transformChangedEvent = new UnityEvent();
        public UnityEvent<float> diffAngleEvent = new UnityEvent<float>();
        private bool enabledFlag = false;
        private Vector3? pointLF = null;
        private GameObject controller = null; //Cant be interactor, because it needs the hand
        private LineRenderer lineRenderer = null;
        public NetworkObject networkObj;
        private Vector3 originVector;


        protected override void Awake()
        {
            lineRenderer = this.GetComponent<LineRenderer>();
            lineRenderer.startWidth = 0.005f;
            lineRenderer.endWidth = 0.01f;
            if (networkObj == null)
                networkObj = GetComponent<NetworkTransformLinkObject>();
            // Both axes are sampled once from pieMenu's pose at this moment, and the inspector
            // value of planeNormal is overwritten.
            planeNormal = pieMenu.transform.up;
            originVector = pieMenu.transform.right;
            base.Awake();
        }

        private void Applyangle(float value)
        {
            diffAngleEvent.Invoke(value);
        }

        void Update()
        {
            if (enabledFlag)
            {
                Vector3 point = GetIntersectionPointOnHelperPlane(new Ray(controller.transform.position, controller.transform.forward));

                var vrhmdHand = controller.GetComponentInParent<InputAdapterHMDHand>();
                if (vrhmdHand != null)
                {
                    // A hand found above the controller replaces the controller ray with the
                    // finger pointing ray at index 0.
                    var pointingRay = vrhmdHand.GetFingerPairProximalPointingMatrix(0);
                    point = GetIntersectionPointOnHelperPlane(new Ray(pointingRay.GetPosition(), pointingRay.rotation * Vector3.forward));
                }

                Vector3 normal = planeNormal;
                Vector3 diff = point - this.transform.position;

                pointLF = point;

                // Degrees in -180..180; with originVector right and normal up, a hit straight
                // along forward gives -90.
                var curAngle = Vector3.SignedAngle(originVector, diff, normal);

                // Hits closer than minRadius to the pivot, e.g. 0.02 against 0.03, skip rotation,
                // ownership and the line for this frame.
                if ((diff).magnitude >= minRadius) // use distance to lever as radius
                {
                    var newRot = Quaternion.AngleAxis(curAngle, normal);
                    if (useConstraints)
                    {
                        // Under constraints the rotation is rebuilt from the clamped absolute
                        // angle.
                        curAngle = Vector3.Angle(Vector3.forward, newRot * Vector3.forward);
                        curAngle = Mathf.Clamp(curAngle, minMaxAngle.x, minMaxAngle.y);
                        newRot = Quaternion.AngleAxis(curAngle, normal);
                    }
                    diff = this.transform.localRotation * Vector3.forward;
                    // The new rotation is written, and transformChangedEvent fired, only when the
                    // current forward is not exactly at angle 0 from originVector.
                    var testAngle = Vector3.SignedAngle(originVector, diff, normal); // check if the lever change was valid....

                    // Ownership is taken on every qualifying frame, even when the rotation is not
                    // written.
                    TakeOwnership();
                    if (testAngle != 0)
                    {
                        this.transform.localRotation = newRot;
                        transformChangedEvent.Invoke();
                    }
                    lineRenderer.SetPositions(new Vector3[] { this.transform.position, point });
                    if (diff.magnitude >= minRadius)
                        lineRenderer.material.color = Color.green;
                    else
                        lineRenderer.material.color = Color.red;
                }
            }
        }

        public void Enable(bool flag, GameObject controller = null)
        {
            if (flag)
            {
                // A failed lock returns before pieMenu is touched; disabling always unlocks first.
                if (!networkObj.Lock())
                    return;
            }
            else
                networkObj.Unlock();

            pieMenu.Enable(flag,controller);
        }

        private Vector3 GetPlaneNormal(Vector3 normal)
        {
            return transform.rotation * normal;
        }

        // The target (cube) is on a plane defined by a normal and a point.
        // First off, I need to project the ray onto this plane.
        Vector3 GetIntersectionPointOnHelperPlane(Ray ray)
        {
            Plane plane = new(GetPlaneNormal(planeNormal), transform.position);
            float dist;
            // Plane.Raycast still sets a signed distance for hits behind the ray origin, and 0 for
            // a parallel ray, which then yields the origin itself.
            plane.Raycast(ray, out dist);
            return ray.GetPoint(dist);
        }
    }

}
