/*
 * Lets a TrackedPoseDriver move the controller object, or parks the object beside the camera,
 * depending on the state an HMDTrackingSlotMonitor reports through its event. Awake records the
 * starting local pose and Start subscribes to the monitor. The handler switches the pose driver
 * and the children on or off. While the state is OFF or STATIC, LateUpdate re-places the object
 * relative to the camera's yaw.
 */
using UnityEngine;
using UnityEngine.InputSystem.XR;

namespace IxsaRa
{
    namespace ViewingSetupModule
    {
        public class HMDControllerPoseManipulator : MonoBehaviour
        {
            public HMDTrackingSlotMonitor trackingSlotMonitor;
            public TrackedPoseDriver trackedPoseDriver;
            public GameObject cameraGO;

            /// <summary>
            /// Captured in Awake, before any LateUpdate has moved the object, and used as the
            /// offset and base rotation relative to the camera while parked.
            /// </summary>
            private Vector3 initalPos;
            private Quaternion initalRot;

            /// <summary>
            /// Last state received from the monitor; it holds the enum's zero value until the first
            /// event arrives.
            /// </summary>
            private HMDTrackingSlotMonitor.ActivityType activityType;

            private void Awake()
            {
                initalPos = transform.localPosition;
                initalRot = transform.localRotation;
            }

            // Start is called before the first frame update
            void Start()
            {
                // If either reference is missing, no listener is added, so activityType keeps its
                // initial value.
                if (trackingSlotMonitor == null)
                {
                    return;
                }

                if (trackedPoseDriver == null)
                {
                    return;
                }

                trackingSlotMonitor.activityTypeChangedEvent.AddListener(OnActivityTypeChanged);
            }

            private void LateUpdate()
            {
                if (cameraGO == null)
                {
                    return;
                }

                if (activityType == HMDTrackingSlotMonitor.ActivityType.OFF || activityType == HMDTrackingSlotMonitor.ActivityType.STATIC)
                {
                    // Same yaw derivation as HMDBasePoseManipulator, but from the camera's local
                    // rotation. Example: with initalPos (0.3, 0, 0) and the camera turned 90
                    // degrees right, tmpRot * initalPos is (0, 0, -0.3), so the controller stays
                    // 0.3 to the camera's right.
                    var tmpRot = Quaternion.identity;

                    var camPitchDown = cameraGO.transform.localRotation * Vector3.forward;
                    var camYawRight = cameraGO.transform.localRotation * Vector3.right;

                    if (Vector3.SignedAngle(camPitchDown, Vector3.down, camYawRight) > 15)
                    {
                        camPitchDown.y = 0;
                        tmpRot = Quaternion.LookRotation(camPitchDown);
                    }
                    else
                    {
                        camYawRight.y = 0;
                        tmpRot = Quaternion.LookRotation(camYawRight) * Quaternion.Euler(0,-90,0);
                    }

                    transform.localPosition = cameraGO.transform.localPosition + (tmpRot * initalPos);
                    transform.localRotation = tmpRot * initalRot;
                }
            }

            /// <summary>
            /// Called by the monitor's event. ACTIVE hands the pose back to the driver and shows
            /// the children; any other state disables both.
            /// </summary>
            private void OnActivityTypeChanged(HMDTrackingSlotMonitor.ActivityType activityType)
            {
                this.activityType = activityType;

                if (activityType == HMDTrackingSlotMonitor.ActivityType.ACTIVE)
                {
                    trackedPoseDriver.enabled = true;

                    // GetComponentInChildren<Transform> returns this object's own Transform, so
                    // the loop walks only its direct children.
                    foreach (Transform child in transform.GetComponentInChildren<Transform>())
                    { 
                        // A PointerProxy child is not itself toggled; only its TouchCollider and
                        // SelectedToolIcon children are switched on.
                        if (child.gameObject.name.Contains("PointerProxy"))
                        {
                            foreach (Transform c2 in child.GetComponentInChildren<Transform>())
                            {
                                if (c2.gameObject.name.Contains("TouchCollider") || c2.gameObject.name.Contains("SelectedToolIcon"))
                                {
                                    c2.gameObject.SetActive(true);
                                }
                            }

                            continue;
                        }

                        child.gameObject.SetActive(true);
                    }
                }
                else
                {
                    trackedPoseDriver.enabled = false;

                    foreach (Transform child in transform.GetComponentInChildren<Transform>())
                    {
                        if (child.gameObject.name.Contains("PointerProxy"))
                        {
                            // Deactivation hides every child of a PointerProxy, not only the two
                            // named kinds.
                            foreach (Transform c2 in child.GetComponentInChildren<Transform>())
                            {
                                c2.gameObject.SetActive(false);
                            }

                            continue;
                        }

                        child.gameObject.SetActive(false);
                    }
                }
            }
        }
    }
}
