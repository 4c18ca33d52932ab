/*
 * Moves, rotates and uniformly scales this object's transform from controller poses, so the scene
 * can be dragged by hand. Controller matrices arrive in this transform's local space, and each
 * entry point pairs a current matrix with an "LF" matrix, shifting the transform by the difference
 * between the contact points they give. The single-controller path
 * (StartSingleControllerWorldGrab, then UpdateSingleControllerWorldGrab) drags on a plane facing
 * the camera. The dual path, UpdateDualControllerWorldGrab, picks OFF, RIGHT, LEFT or TWO from
 * which matrices are non-null; one contact translates, and two also rotate and scale about their
 * midpoint. Every state change goes through SetWorldGrabState, which fixes the ray contact
 * distances, toggles the marker spheres built in Start and raises activeEvent, and StopWorldGrab
 * ends either path.
 */
using System;
using UnityEngine;
using IxsaRa.CameraRaycast;
using UnityEngine.Events;

namespace IxsaRa.Navigation
{
    public class WorldGrab : MonoBehaviour
    {
        /// <summary>
        /// POINT puts a contact at the controller origin; RAY puts it along the controller's
        /// forward axis, at a distance measured when the state is entered.
        /// </summary>
        public enum GrabMode
        {
            POINT,
            RAY
        }

        [Tooltip("Minimum distance [m] between contacts/hands to map rotation/scaling input")]
        public float minContactDistance = 0.15f;
        public GrabMode grabMode = GrabMode.RAY;
        /// <summary>
        /// In this transform's local units: world raycasts use rayLength * localScale.x, and it is
        /// also the contact distance when the ray hits nothing.
        /// </summary>
        public float rayLength = 0.5f;
        /// <summary>
        /// Seconds during which scaling is paused after a scale step crosses 1.
        /// </summary>
        [Range(0f, 2f)]
        public float scale1to1StopDuration = 0.5f;
        /// <summary>
        /// Its alpha is overwritten at runtime by UpdateContactPointVisualizationAlpha, so this
        /// field also records the current marker alpha.
        /// </summary>
        public Color contactSphereColor = Color.blue;
        /// <summary>
        /// Local scale of the markers; because they are children of this transform, their world
        /// size follows its scale.
        /// </summary>
        public float contactSphereSize = 0.04f;
        [Tooltip("Min Scale Level")]
        public float minScale = 0.01f;
        [Tooltip("Max Scale Level")]
        public float maxScale = 10000f;
        /// <summary>
        /// When the controller ray hits nothing in CalcIntersectionPoint, the closest pixel seen by
        /// depthSamplingCameraRaycast along the main camera's view is used instead.
        /// </summary>
        public bool useFallbackIntersectionClosestPixelInCameraSpace = false;
        public CameraRaycastObject cameraRaycast;
        public CameraRaycastObject depthSamplingCameraRaycast;
        public GameObject mainCameraGO;

        /// <summary>
        /// OFF is the enum's default value, so the component starts inactive; SINGLE belongs to the
        /// single-controller path and the others to the dual path.
        /// </summary>
        private enum WorldGrabState
        {
            OFF,
            SINGLE,
            LEFT,
            RIGHT,
            TWO
        }

        /// <summary>
        /// Raised only on state changes: false on entering OFF, true on entering any other state,
        /// including a change such as RIGHT to TWO.
        /// </summary>
        public UnityEvent<bool> activeEvent = new UnityEvent<bool>();

        private WorldGrabState worldGrabState;
        /// <summary>
        /// Starts at 0, so scaling also stays paused during the first scale1to1StopDuration seconds
        /// of play.
        /// </summary>
        private float scale1to1StopTime;
        private GameObject firstContactVisGO;
        private GameObject secondContactVisGO;
        private GameObject centerContactVisGO;
        /// <summary>
        /// Shared result buffer that each raycast fills by reference; it is read right after the
        /// call that filled it.
        /// </summary>
        private CameraRaycastObject.CrcHitInfo hitInfo;
        /// <summary>
        /// Latest matrices from UpdateDualControllerWorldGrab; SetWorldGrabState reads them to
        /// measure contact distances.
        /// </summary>
        private Matrix4x4? rightControllerLocalMat;
        private Matrix4x4? leftControllerLocalMat;
        /// <summary>
        /// Local-unit distances fixed when a state is entered and reused every frame, so a contact
        /// stays at the same depth along its ray while grabbed.
        /// </summary>
        private float rightContactIntersectDist;
        private float leftContactIntersectDist;
        /// <summary>
        /// World point recorded at single grab start; null when nothing was hit, in which case the
        /// update anchors the plane in front of the camera.
        /// </summary>
        private Vector3? singleControllerIntersectPoint;

        /// <summary>
        /// Builds three marker spheres as children of this transform on the Ignore Raycast layer,
        /// hidden until a state shows them; grab calls made before Start would reach null spheres.
        /// </summary>
        private void Start()
        {
            firstContactVisGO = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            firstContactVisGO.transform.SetParent(transform, false);
            firstContactVisGO.name = "_WG_Right";
            firstContactVisGO.layer = LayerMask.NameToLayer("Ignore Raycast");
            // Assigning through .material gives each renderer its own material instance, so later
            // color changes do not alter the loaded asset.
            firstContactVisGO.GetComponent<MeshRenderer>().material = Resources.Load<Material>("Navigation/WorldGrab/WorldGrab");
            firstContactVisGO.GetComponent<MeshRenderer>().material.color = contactSphereColor;
            firstContactVisGO.SetActive(false);
            firstContactVisGO.transform.localScale = new Vector3(contactSphereSize, contactSphereSize, contactSphereSize);

            secondContactVisGO = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            secondContactVisGO.transform.SetParent(transform, false);
            secondContactVisGO.name = "_WG_Left";
            secondContactVisGO.layer = LayerMask.NameToLayer("Ignore Raycast");
            secondContactVisGO.GetComponent<MeshRenderer>().material = Resources.Load<Material>("Navigation/WorldGrab/WorldGrab");
            secondContactVisGO.GetComponent<MeshRenderer>().material.color = contactSphereColor;
            secondContactVisGO.SetActive(false);
            secondContactVisGO.transform.localScale = new Vector3(contactSphereSize, contactSphereSize, contactSphereSize);

            // The center marker keeps the primitive's default material and stays yellow, because
            // alpha updates touch only the other two markers.
            centerContactVisGO = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            centerContactVisGO.transform.SetParent(transform, false);
            centerContactVisGO.name = "_WG_Center";
            centerContactVisGO.layer = LayerMask.NameToLayer("Ignore Raycast");
            centerContactVisGO.GetComponent<MeshRenderer>().material.color = Color.yellow;
            centerContactVisGO.SetActive(false);
            centerContactVisGO.transform.localScale = new Vector3(contactSphereSize, contactSphereSize, contactSphereSize);
        }

        private void OnDestroy()
        {
            DestroyImmediate(firstContactVisGO);
            DestroyImmediate(secondContactVisGO);
            DestroyImmediate(centerContactVisGO);
        }

        /// <summary>
        /// The early return makes repeated calls with the same state do nothing: distances are
        /// measured only on entering a state, and the event is not raised again.
        /// </summary>
        private void SetWorldGrabState(WorldGrabState worldGrabState)
        {
            if (this.worldGrabState == worldGrabState)
                return;

            this.worldGrabState = worldGrabState;

            if (worldGrabState == WorldGrabState.OFF)
            {
                firstContactVisGO.SetActive(false);
                secondContactVisGO.SetActive(false);
                centerContactVisGO.SetActive(false);
                activeEvent.Invoke(false);
                return;
            }

            if (worldGrabState == WorldGrabState.SINGLE)
            {
                firstContactVisGO.SetActive(true);
                secondContactVisGO.SetActive(false);
                centerContactVisGO.SetActive(false);
                UpdateContactPointVisualizationAlpha(1f);
                activeEvent.Invoke(true);
                return;
            }

            // In RAY mode the distance is measured from the stored right matrix, which must be
            // non-null here.
            if (worldGrabState == WorldGrabState.RIGHT)
            {
                if (grabMode == GrabMode.RAY)
                {
                    rightContactIntersectDist = CalcIntersectionDistance(rightControllerLocalMat.Value);
                }
                else if (grabMode == GrabMode.POINT)
                {
                    rightContactIntersectDist = 0f;
                }

                firstContactVisGO.SetActive(true);
                secondContactVisGO.SetActive(false);
                centerContactVisGO.SetActive(false);
                UpdateContactPointVisualizationAlpha(1f);
                activeEvent.Invoke(true);
                return;
            }

            if (worldGrabState == WorldGrabState.LEFT)
            {
                if (grabMode == GrabMode.RAY)
                {
                    leftContactIntersectDist = CalcIntersectionDistance(leftControllerLocalMat.Value);
                }
                else if (grabMode == GrabMode.POINT)
                {
                    leftContactIntersectDist = 0f;
                }

                firstContactVisGO.SetActive(false);
                secondContactVisGO.SetActive(true);
                centerContactVisGO.SetActive(false);
                UpdateContactPointVisualizationAlpha(1f);
                activeEvent.Invoke(true);
                return;
            }

            // Both distances are measured again, so going from RIGHT to TWO also resets the right
            // contact's depth.
            if (worldGrabState == WorldGrabState.TWO)
            {
                if (grabMode == GrabMode.RAY)
                {
                    rightContactIntersectDist = CalcIntersectionDistance(rightControllerLocalMat.Value);
                    leftContactIntersectDist = CalcIntersectionDistance(leftControllerLocalMat.Value);
                }
                else if (grabMode == GrabMode.POINT)
                {
                    rightContactIntersectDist = 0f;
                    leftContactIntersectDist = 0f;
                }

                firstContactVisGO.SetActive(true);
                secondContactVisGO.SetActive(true);
                centerContactVisGO.SetActive(true);
                UpdateContactPointVisualizationAlpha(1f);
                activeEvent.Invoke(true);
                return;
            }
        }

        /// <summary>
        /// Takes a world matrix and returns the world point hit along its forward axis within the
        /// world-scaled ray length, else the fallback pixel if enabled, else null.
        /// </summary>
        private Vector3? CalcIntersectionPoint(Matrix4x4 _controllerMat)
        {
            Vector3? intersectionPoint = null;

            if (cameraRaycast.Raycast(new Ray(_controllerMat.GetPosition(), _controllerMat.rotation * Vector3.forward), ref hitInfo, rayLength * transform.localScale.x))
            {
                intersectionPoint = hitInfo.point;
            }
            else
            {
                if (useFallbackIntersectionClosestPixelInCameraSpace)
                {
                    Camera mainCamera = mainCameraGO.GetComponent<Camera>();
                    // The field of view is the larger of fieldOfView and fieldOfView * aspect: 60
                    // degrees at aspect 1.5 gives 90, while at aspect 0.5 it stays 60.
                    depthSamplingCameraRaycast.SetFieldOfView(Mathf.Max(mainCamera.fieldOfView, mainCamera.fieldOfView * mainCamera.aspect));
                    if (depthSamplingCameraRaycast.GetClosestPixel(new Ray(mainCamera.transform.position, mainCamera.transform.forward), ref hitInfo, mainCamera.farClipPlane))
                    {
                        intersectionPoint = hitInfo.point;
                    }
                }
            }

            return intersectionPoint;
        }

        /// <summary>
        /// Converts a local controller matrix to world space and returns the hit distance in local
        /// units; with rayLength 0.5 and scale 2 the world ray is 1 long, a hit at 0.6 returns 0.3,
        /// and a miss returns 0.5.
        /// </summary>
        private float CalcIntersectionDistance(Matrix4x4 mat)
        {
            mat = transform.localToWorldMatrix * mat;
            float distance = rayLength;
            if (cameraRaycast.Raycast(new Ray(mat.GetPosition(), mat.rotation * Vector3.forward), ref hitInfo, rayLength * transform.localScale.x))
                distance = hitInfo.distance * (1f / transform.localScale.x);

            return distance;
        }

        /// <summary>
        /// Enters SINGLE and records the world intersection point once; each update then uses it as
        /// the anchor of the drag plane.
        /// </summary>
        public void StartSingleControllerWorldGrab(Matrix4x4 controllerLocalMat, Matrix4x4 controllerLocalMatLF)
        {
            SetWorldGrabState(WorldGrabState.SINGLE);

            Matrix4x4 controllerMat = transform.localToWorldMatrix * controllerLocalMat;
            singleControllerIntersectPoint = CalcIntersectionPoint(controllerMat);
        }

        /// <summary>
        /// Both matrices are taken to world space and their rays are intersected with a plane
        /// through the anchor, facing along the main camera's forward axis; the transform then
        /// moves by lfPoint - currentPoint in world space.
        /// </summary>
        public void UpdateSingleControllerWorldGrab(Matrix4x4 controllerLocalMat, Matrix4x4 controllerLocalMatLF)
        {
            Matrix4x4 controllerMat = transform.localToWorldMatrix * controllerLocalMat;
            Matrix4x4 controllerMatLF = transform.localToWorldMatrix * controllerLocalMatLF;

            Vector3 pointOnPlane = Vector3.zero;
            if (singleControllerIntersectPoint == null)
            {
                // The fallback anchor lies one unit along the camera's forward axis, scaled by the
                // camera's local x scale.
                pointOnPlane = mainCameraGO.transform.position + (mainCameraGO.transform.rotation * (Vector3.forward * mainCameraGO.transform.localScale.x));
            }
            else
            {
                pointOnPlane = singleControllerIntersectPoint.Value;
            }

            float enter = 0f;
            Plane plane = new Plane(mainCameraGO.transform.rotation * Vector3.forward, pointOnPlane);
            Ray ray = new Ray(controllerMat.GetPosition(), controllerMat.rotation * Vector3.forward);
            plane.Raycast(ray, out enter);
            Vector3 currentPoint = controllerMat.GetPosition() + (controllerMat.rotation * (Vector3.forward * enter));

            ray = new Ray(controllerMatLF.GetPosition(), controllerMatLF.rotation * Vector3.forward);
            plane.Raycast(ray, out enter);
            Vector3 lfPoint = controllerMatLF.GetPosition() + (controllerMatLF.rotation * (Vector3.forward * enter));

            transform.Translate(lfPoint - currentPoint, Space.World);

            // The right marker shows where the current ray meets the plane.
            firstContactVisGO.transform.position = currentPoint;
        }

        /// <summary>
        /// A null matrix means that controller is not grabbing, and the LF matrix must be non-null
        /// whenever its current matrix is, since both are read with .Value.
        /// </summary>
        public void UpdateDualControllerWorldGrab(Matrix4x4? rightControllerLocalMat = null, Matrix4x4? rightControllerLocalMatLF = null, Matrix4x4? leftControllerLocalMat = null, Matrix4x4? leftControllerLocalMatLF = null)
        {
            // These are stored before the state change because SetWorldGrabState measures
            // distances from these fields.
            this.rightControllerLocalMat = rightControllerLocalMat;
            this.leftControllerLocalMat = leftControllerLocalMat;

            if (rightControllerLocalMat == null && leftControllerLocalMat == null)
            {
                SetWorldGrabState(WorldGrabState.OFF);
            }
            else if (rightControllerLocalMat != null && leftControllerLocalMat == null)
            {
                SetWorldGrabState(WorldGrabState.RIGHT);
            }
            else if (rightControllerLocalMat == null && leftControllerLocalMat != null)
            {
                SetWorldGrabState(WorldGrabState.LEFT);
            }

            if (rightControllerLocalMat != null && leftControllerLocalMat != null)
            {
                SetWorldGrabState(WorldGrabState.TWO);
            }

            Vector3 contactPointRightLocal = Vector3.zero;
            Vector3 contactPointLeftLocal = Vector3.zero;
            Vector3 contactPointRightLocalLF = Vector3.zero;
            Vector3 contactPointLeftLocalLF = Vector3.zero;

            if (worldGrabState == WorldGrabState.RIGHT || worldGrabState == WorldGrabState.TWO)
            {
                contactPointRightLocal = rightControllerLocalMat.Value.GetPosition();
                contactPointRightLocalLF = rightControllerLocalMatLF.Value.GetPosition();
                // The entry distance is applied along both matrices' forward axes, so the contact
                // moves rigidly with the controller.
                if (grabMode == GrabMode.RAY)
                {
                    contactPointRightLocal += rightControllerLocalMat.Value.rotation * Vector3.forward * rightContactIntersectDist;
                    contactPointRightLocalLF += rightControllerLocalMatLF.Value.rotation * Vector3.forward * rightContactIntersectDist;
                }
            }

            if (worldGrabState == WorldGrabState.LEFT || worldGrabState == WorldGrabState.TWO)
            {
                contactPointLeftLocal = leftControllerLocalMat.Value.GetPosition();
                contactPointLeftLocalLF = leftControllerLocalMatLF.Value.GetPosition();
                if (grabMode == GrabMode.RAY)
                {
                    contactPointLeftLocal += leftControllerLocalMat.Value.rotation * Vector3.forward * leftContactIntersectDist;
                    contactPointLeftLocalLF += leftControllerLocalMatLF.Value.rotation * Vector3.forward * leftContactIntersectDist;
                }
            }

            if (worldGrabState == WorldGrabState.RIGHT)
            {
                // The local difference times localScale.x gives a world length, and Translate in
                // Space.Self applies rotation but not scale; a local difference of 0.1 at scale 3
                // moves 0.3 along the rotated direction.
                Vector3 trans = (contactPointRightLocalLF - contactPointRightLocal);
                if (trans.magnitude > 0f)
                {
                    trans *= transform.localScale.x;
                    transform.Translate(trans, Space.Self);
                }
            }
            else if (worldGrabState == WorldGrabState.LEFT)
            {
                Vector3 trans = (contactPointLeftLocalLF - contactPointLeftLocal);
                if (trans.magnitude > 0f)
                {
                    trans *= transform.localScale.x;
                    transform.Translate(trans, Space.Self);
                }
            }
            else if (worldGrabState == WorldGrabState.TWO)
            {
                Vector3 contactsCenterLocal = Vector3.Lerp(contactPointRightLocal, contactPointLeftLocal, 0.5f);
                Vector3 contactsCenterLocalLF = Vector3.Lerp(contactPointRightLocalLF, contactPointLeftLocalLF, 0.5f);
                // Translate without a space argument uses Space.Self, as in the one-contact cases.
                transform.Translate((contactsCenterLocalLF - contactsCenterLocal) * transform.localScale.x);

                float distance = (contactPointRightLocal - contactPointLeftLocal).magnitude;
                float distanceLF = (contactPointRightLocalLF - contactPointLeftLocalLF).magnitude;

                // Only the current distance is checked; contacts closer than minContactDistance
                // still translate the scene, but skip rotation and scaling and show dimmed
                // markers.
                if (distance < minContactDistance)
                {
                    UpdateContactPointVisualizationAlpha(0.25f);
                }
                else if (distance >= minContactDistance)
                {
                    UpdateContactPointVisualizationAlpha(1f);

                    Vector3 contactVectorRightLeft = contactPointRightLocal - contactPointLeftLocal;
                    // With y removed, both vectors are horizontal, so their cross product lies on
                    // the y axis and the rotation turns about a vertical line through the fulcrum.
                    contactVectorRightLeft.y = 0;

                    Vector3 contactVectorRightLeftLF = contactPointRightLocalLF - contactPointLeftLocalLF;
                    contactVectorRightLeftLF.y = 0;

                    // World position of the current contact midpoint, computed after this frame's
                    // translation.
                    Vector3 fulcrum = transform.position + (transform.rotation * contactsCenterLocal * transform.localScale.x);

                    // Vector3.Angle is unsigned, so the direction comes from the cross product:
                    // from (1,0,0) to (0,0,1) gives 90 degrees about (0,-1,0).
                    float angleDiff = Vector3.Angle(contactVectorRightLeft, contactVectorRightLeftLF);
                    Vector3 rotAxis = Vector3.Cross(contactVectorRightLeft, contactVectorRightLeftLF);
                    transform.RotateAround(fulcrum, rotAxis, angleDiff);

                    // Scaling needs a distance change over 0.001 and the pause since the last
                    // crossing of 1 to have elapsed.
                    if (Mathf.Abs(distance - distanceLF) > 0.001f && Time.time - scale1to1StopTime > scale1to1StopDuration)
                    {
                        // Example: distance 0.4, distanceLF 0.5 and scale 2 give cs 1.25 and a new
                        // scale of 2.5, which is then clamped.
                        float cs = distanceLF / distance;
                        float scale = transform.localScale.x * cs;
                        scale = Mathf.Clamp(scale, minScale, maxScale);
                        // A step that crosses 1 in either direction, such as 0.9 to 1.1, is still
                        // applied but records the time, pausing later steps.
                        if ((transform.localScale.x < 1f && scale > 1f) || (transform.localScale.x > 1f && scale < 1f))
                        {
                            scale1to1StopTime = Time.time;
                        }
                        transform.localScale = new Vector3(scale, scale, scale);
                        // Repositions the transform so the contact midpoint stays at the fulcrum,
                        // scaling about it rather than about the origin.
                        transform.position = fulcrum - (transform.rotation * contactsCenterLocal * transform.localScale.x);
                    }
                }
            }

            // Markers are placed from the current contact points after the transform has changed.
            if (worldGrabState == WorldGrabState.RIGHT || worldGrabState == WorldGrabState.TWO)
            {
                firstContactVisGO.transform.position = transform.position + (transform.rotation * contactPointRightLocal * transform.localScale.x);
            }

            if (worldGrabState == WorldGrabState.LEFT || worldGrabState == WorldGrabState.TWO)
            {
                secondContactVisGO.transform.position = transform.position + (transform.rotation * contactPointLeftLocal * transform.localScale.x);
            }

            if (worldGrabState == WorldGrabState.TWO)
            {
                centerContactVisGO.transform.position = Vector3.Lerp(firstContactVisGO.transform.position, secondContactVisGO.transform.position, 0.5f);
            }
        }

        /// <summary>
        /// Goes to OFF for both the single and dual paths, hiding the markers and raising
        /// activeEvent(false) unless the state is already OFF.
        /// </summary>
        public void StopWorldGrab()
        {
            SetWorldGrabState(WorldGrabState.OFF);
        }

        /// <summary>
        /// Writes the alpha into contactSphereColor and reapplies it to the two contact markers;
        /// equal values return early, so frames with an unchanged alpha skip the reassignment.
        /// </summary>
        private void UpdateContactPointVisualizationAlpha(float value)
        {
            if (contactSphereColor.a == value)
            {
                return;
            }
            contactSphereColor.a = value;
            firstContactVisGO.GetComponent<MeshRenderer>().material.color = contactSphereColor;
            secondContactVisGO.GetComponent<MeshRenderer>().material.color = contactSphereColor;
        }
    }
}
