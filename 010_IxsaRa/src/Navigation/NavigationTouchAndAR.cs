using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.XR.ARFoundation;
using UnityEngine.InputSystem.EnhancedTouch;

using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using UnityEngine.InputSystem.XR;


namespace IxsaRa.Navigation
{
    /// <summary>
    /// This class implements touch and AR gestures.
    /// Changes to the world origin can be categorized as either translative, rotative or scaling.
    /// The translative component is responsible for changing position, the rotative component for changing the rotation and scaling for size.
    /// To each of these, a seperate navigation inptu component can be attched: \seealso class Steering, class Teleport, class WorldGrab
    /// Steering translates and rotates - Teleport translates - WorldGrab can do all three.
    /// Each navigation mode uses a different subset of per frame generated data.
    /// Data includes:
    /// - Contact Points Deltas
    /// - Calculated Device Rotation
    /// - Static/Dynamic Object Intersections
    /// - AR Plane Intersections
    /// </summary>
    public class NavigationTouchAndAR : NavigationBaseClass
    {
        /// <summary>
        /// Touch based navigation modes.
        /// </summary>
        private enum NavMode
        {
            OFF, // none of the interactions were performed
            SINGLE_TOUCH, // mode bound to TouchPhase.Began/TouchPhase.Stationary and TouchPhase.Moving on the first touch
            DOUBLETAP_HOLD, // mode bound to TouchState.DOUBLETAP_HOLD on the first touch
            DOUBLETAP_RELEASED, // mode bound to TouchState.DOUBLETAP_RELEASED on the first touch
            TWO_TOUCH_SYNC_DIAMETRAL, // mode bound to two synchronously started touches moving in opposite directions
            TWO_TOUCH_SYNC_PARALLEL, // mode bound to two synchronously started touches moving in the same direction
            TWO_TOUCH_ASYNC // mode bound to two touches that were not started synchronously
        }

        private Quaternion attitudeSensorValueLF = Quaternion.identity;

        /// <summary>
        /// Enables the pitch and yaw rotation of the currently registered main camera.
        /// </summary>
        [SerializeField] private Steering steering;
        /// <summary>
        /// Enables the translate component of the currently registered main camera.
        /// </summary>
        [SerializeField] private Teleport teleport;
        /// <summary>
        /// Enables the translate, scale and rotation component of the currently registered main camera.
        /// </summary>
        [SerializeField] private WorldGrab worldGrab;

        /// <summary>
        /// Represents the state regarding normal view and ar view.
        /// </summary>
        private ARNavigation arNavigation;

        // zooming and rotation
        private Vector3? pivotPoint;
        private NavMode navMode;
        private bool navModeChangedFlag;

        /// <summary>
        /// Implicate current attitude sensor device.
        /// </summary>
        private AttitudeSensor attitudeSensor;

        /// <summary>
        /// Contains the touch snapshot of the current frame with respect to the contact point 0.
        /// </summary>
        private TouchContactBuffer touchContact0Buffer;
        /// <summary>
        /// Contains the touch snapshot of the current frame with respect to the contact point 1.
        /// </summary>
        private TouchContactBuffer touchContact1Buffer;
        /// <summary>
        /// Contains the touch snapshot of the current frame with respect to the contact point 2.
        /// </summary>
        private TouchContactBuffer touchContact2Buffer;

        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// Initiates the navigation input related AR touch gestures.
        /// 
        /// Components Steering, Teleport and WorldGrab are added if not present.
        /// The reference to the main camera is passed afterwards to these components.
        /// Finally the EnhancedTouchSupport Api is used to mimic the same behaviour 
        /// on different versions of Unity and their respective Api for touch input.
        /// </summary>
        public override void Init()
        {
            // init steering
            if (steering == null)
            {
                steering = gameObject.AddComponent<Steering>();
                steering.navigationPlatform = this.navigationPlatform;
                steering.rayLength = 1000;
                steering.SetRotationMode(Steering.RotMode.YAW_PITCH);
            }
            steering.mainCamera = cameraGO;
            steering.cameraRaycast = NavigationInitializer.instance.cameraRaycast;

            // init teleport
            if (teleport == null)
            {
                teleport = gameObject.AddComponent<Teleport>();
                teleport.navigationPlatform = this.navigationPlatform;
                teleport.intersectionMode = Teleport.IntersectionMode.LINE;
                teleport.transitionType = NavigationPlatform.TransitionType.INTERPOLATION;
                teleport.keepUserScale = false;
            }
            teleport.mainCamera = cameraGO;
            teleport.targetSelector = this.targetSelector;
            // The teleport selector ray reaches as far as the camera's far clip plane. SetFarClip
            // keeps the two in step afterwards.
            teleport.targetSelector.rayLength = cameraGO.GetComponent<Camera>().farClipPlane;
            // init world grabbing
            if (worldGrab == null)
            {
                worldGrab = gameObject.AddComponent<WorldGrab>();
                worldGrab.grabMode = WorldGrab.GrabMode.RAY;
                worldGrab.rayLength = 1000;
                worldGrab.useFallbackIntersectionClosestPixelInCameraSpace = true;
            }
            worldGrab.mainCameraGO = cameraGO;
            worldGrab.cameraRaycast = NavigationInitializer.instance.cameraRaycast;
            worldGrab.depthSamplingCameraRaycast = NavigationInitializer.instance.depthSamplingCameraRaycast;

            // init ar navigation
            arNavigation = gameObject.AddComponent<ARNavigation>();
            arNavigation.mainCameraGO = cameraGO;
            // These child paths must exist under this transform, or Find returns null and
            // .gameObject throws during Init.
            arNavigation.xrOrigin = transform.Find("ViewingSetupMobile(Clone)/XR Origin").gameObject;
            arNavigation.camOffset = transform.Find("ViewingSetupMobile(Clone)/XR Origin/Camera Offset").gameObject;
            // Enabling AR first ends any touch gesture and levels the steering instantly. The AR
            // switch itself runs for both enabling and disabling.
            arNavigationSupportFlagStateChangedEvent.AddListener(delegate (bool flag)
            {
                // if arnavigation is being enabled -> disable touch navigation
                if (flag == true)
                {
                    // Setting OFF never fails, because the early-exit guard only applies when
                    // leaving OFF.
                    SetNavMode(NavMode.OFF);

                    // reset steering to default state
                    steering.TriggerHorizontalAlignment(NavigationPlatform.TransitionType.INSTANT);
                }

                // do a full states switch (of related components)
                arNavigation.Enable(flag);
            });

            // init enhanced touch support
            EnhancedTouchSupport.Enable();
            // Every frame, each of the three buffers receives one frame, or an empty frame when
            // its touch is absent, so the states advance even without contact.
            touchContact0Buffer = new TouchContactBuffer(1);
            touchContact1Buffer = new TouchContactBuffer(1);
            touchContact2Buffer = new TouchContactBuffer(1);
            // GetDevice returns null on devices without an attitude sensor. MapLookAroundInput
            // checks for that null.
            attitudeSensor = UnityEngine.InputSystem.InputSystem.GetDevice<AttitudeSensor>();
            UnityEngine.InputSystem.InputSystem.EnableDevice(attitudeSensor);
        }

        /// <summary>
        /// Iterates based on the current frames touch input through 
        /// different cases to reflect one of the touch based navigation gestures.
        /// 
        /// First an incrementally updated history of touch contact states is being updated.
        /// Secondly, based on the current input and recently added touch contact states,
        /// the currently performed state is being symbolized in form of a NavMode state.
        /// 
        /// This state then determines how mapping of gesture inputs to actual navigation concepts
        /// should occur. Touch states are defined in class TouchContactBuffer.
        /// </summary>
        private void Update()
        {
            // update backlog of contact state between frames
            UpdateTouchStateBuffer();

            // calculates the state of the current touch contact with respect to the past and current frame
            CalcTouchInteractionState();

            // navigation mode enumeration defines mapping of touch controls for local world transform
            switch (navMode)
            {
                case NavMode.OFF:
                    break;

                case NavMode.SINGLE_TOUCH:
                    MapWorldGrabInput();
                    MapLookAroundInput();
                    break;

                case NavMode.DOUBLETAP_HOLD:
                    MapSingleFingerZooming();
                    break;

                case NavMode.DOUBLETAP_RELEASED:
                    MapTeleportInput();
                    break;

                case NavMode.TWO_TOUCH_ASYNC:
                    MapTwoFingerExocentricRotation();
                    break;

                case NavMode.TWO_TOUCH_SYNC_DIAMETRAL:
                    MapTwoFingerZooming();
                    break;

                case NavMode.TWO_TOUCH_SYNC_PARALLEL:
                    MapTwoFingerEgocentricRotation();
                    break;
            }
        }

        private void LateUpdate()
        {
            // Runs after every Update, so a mode change is visible for the rest of that frame
            // only.
            navModeChangedFlag = false;
        }

        #region TOUCH_STATE_BUFFERING
        /// <summary>
        /// Caches the touch state for each of up to three touches currently on the display.
        /// 
        /// Touch state history is updated, obsolete touch states are removed, new ones are added with respect to the current frame.
        /// </summary>
        private void UpdateTouchStateBuffer()
        {
            float currentTime = Time.time;

            // update history containing current touch states
            if (Touch.activeTouches.Count > 0)
                AddToContactHistory(currentTime, touchContact0Buffer, Touch.activeTouches[0]);
            else
                AddToContactHistory(currentTime, touchContact0Buffer);

            if (Touch.activeTouches.Count > 1)
                AddToContactHistory(currentTime, touchContact1Buffer, Touch.activeTouches[1]);
            else
                AddToContactHistory(currentTime, touchContact1Buffer);

            if (Touch.activeTouches.Count > 2)
                AddToContactHistory(currentTime, touchContact2Buffer, Touch.activeTouches[2]);
            else
                AddToContactHistory(currentTime, touchContact2Buffer);
        }

        /// <summary>
        /// Determines the navigation mode from the number of touches and their buffered states.
        /// </summary>
        private void CalcTouchInteractionState()
        {
            if (Touch.activeTouches.Count == 0)
            {
                if (touchContact0Buffer.state == TouchContactBuffer.State.INACTIVE)
                {
                    SetNavMode(NavMode.OFF);
                }else if(touchContact0Buffer.state == TouchContactBuffer.State.DOUBLETAP_RELEASED)
                {
                    // A double-tap release is ignored when its last activation frame hit a UI
                    // element. A missing activation frame does not block the teleport.
                    var lastValidTouchContactFrame = touchContact0Buffer.GetLastActivationFrame();
                    if (!lastValidTouchContactFrame.HasValue)
                    {
                        SetNavMode(NavMode.DOUBLETAP_RELEASED);
                    }else if (lastValidTouchContactFrame.HasValue && !lastValidTouchContactFrame.Value.uiElementIntersectedFlag)
                    {
                        SetNavMode(NavMode.DOUBLETAP_RELEASED);
                    }
                }
            }
            // check for single finger zoom only if there is one touch
            else if (Touch.activeTouches.Count == 1)
            {
                if (touchContact0Buffer.state == TouchContactBuffer.State.HOLD)
                {
                    Touch touch0 = touchContact0Buffer.touch.Value;
                    // From OFF, single touch starts only on the touch's Began phase, so a finger
                    // already down when navigation became possible does not begin a grab. After a
                    // two-finger gesture, lifting one finger switches straight to SINGLE_TOUCH.
                    if (navMode == NavMode.OFF && touch0.phase == UnityEngine.InputSystem.TouchPhase.Began)
                        SetNavMode(NavMode.SINGLE_TOUCH);
                    else if (navMode == NavMode.TWO_TOUCH_SYNC_PARALLEL ||
                             navMode == NavMode.TWO_TOUCH_SYNC_DIAMETRAL ||
                             navMode == NavMode.TWO_TOUCH_ASYNC)
                        SetNavMode(NavMode.SINGLE_TOUCH);
                }
                else if (touchContact0Buffer.state == TouchContactBuffer.State.DOUBLETAP_HOLD)
                    SetNavMode(NavMode.DOUBLETAP_HOLD);
            }
            // check for two finger zoom and rotation only if there are two touches
            else if (Touch.activeTouches.Count == 2)
            {
                // only allow if both are hold
                if (touchContact0Buffer.state == TouchContactBuffer.State.HOLD && touchContact1Buffer.state == TouchContactBuffer.State.HOLD)
                {
                    // only allow when both fingers were pressed within 150ms
                    if (Mathf.Abs((float)(touchContact0Buffer.touch.Value.startTime - touchContact1Buffer.touch.Value.startTime)) <= 0.15f)
                    {
                        // get average delta of both touches within 150ms in the past -> 0.15f
                        var dP0 = touchContact0Buffer.GetAverageDelta(0.15f);
                        var dP1 = touchContact1Buffer.GetAverageDelta(0.15f);

                        // detect diametral or parallel
                        if (dP0.magnitude >= 0.75f && dP1.magnitude >= 0.75f)
                        {
                            // At 90 degrees or more the fingers count as moving apart or together,
                            // which means zoom. For example, (1,0) and (-1,0) make 180 degrees, so
                            // the mode is DIAMETRAL.
                            if (Vector2.Angle(dP0, dP1) >= 90)
                                SetNavMode(NavMode.TWO_TOUCH_SYNC_DIAMETRAL);
                            else
                                SetNavMode(NavMode.TWO_TOUCH_SYNC_PARALLEL);
                        }
                    }
                    // otherwise zoom and rotation are asynchronous
                    else
                        SetNavMode(NavMode.TWO_TOUCH_ASYNC);
                }
            }
            // if there are more than two touches zooming and rotation are deactivated
            else if (Touch.activeTouches.Count > 2)
                SetNavMode(NavMode.OFF);
        }



        /// <summary>
        /// Adds current frame touch contact snap with timestamp to history of touch contacts.
        /// </summary>
        /// <param name="time">Time stamp of the current frame.</param>
        /// <param name="history">Well defined history of one touch contact.</param>
        /// <param name="touch">Touch contact in form of EnhancedTouch.Touch object.</param>
        private void AddToContactHistory(float time, TouchContactBuffer history, Touch? touch = null)
        {
            history.AddTouchContactFrame(time,
                                   touch,
                                   uiElementIntersectedFlag);
        }

        #endregion // TOUCH_STATE_BUFFERING

        /// <summary>
        /// Sets enum flag according to current touch interaction status to be handeled in update.
        /// </summary>
        private void SetNavMode(NavMode navMode)
        {
            // Repeated calls with the current mode return here, so the grab restart, pivot reset
            // and log below run only on a real change of mode.
            if (this.navMode == navMode)
                return;

            //check if the user is interacting with a ui element, but only if the nav mode is off(because we interrupt the interaction, otherwise we would not even be in this function)
            //also check if an input field is currently in focus
            //also check if navigation is currently blocked
            //also check if ar modus is supported/active, then no touch gestures are started
            if (this.navMode == NavMode.OFF)
            {
                if (uiElementIntersectedFlag == true
                    || inputFieldSelectedFlag == true
                    || navigationBlockedFlag == true
                    || arNavigationSupportFlag == true)
                    return;
            }

            // update state change flag usable in following frame
            navModeChangedFlag = true;

            // stop single finger grab if started
            worldGrab.StopWorldGrab();

            // disable pivot point usage
            if (pivotPoint.HasValue)
            {
                steering.EnablePivotPoint(false);
                pivotPoint = null;
            }

            // parse new value and update current mode
            this.navMode = navMode;
            UnityEngine.Debug.Log("New Nav Mode: " + this.navMode.ToString());

            // begin single finger grab when single touch mode is entered
            if (this.navMode == NavMode.SINGLE_TOUCH)
            {
                // provide input matrices
                GetTouchPointLocalMatrices(0, out Matrix4x4 pointerMat, out Matrix4x4 pointerMatLF);
                worldGrab.StartSingleControllerWorldGrab(pointerMat, pointerMatLF);
            }
        }

        #region MAP_GESTURES_TO_NAV_INPUT
        /// <summary>
        /// Performs each frame mapping of one finger movement onto zooming translation.
        /// 
        /// Only if DOUBLETAP_HOLD single finger based zooming gesture requested via NavMode contact history
        /// and updates NavigationPlatform.TransformMode's zooming interaction.
        /// 
        /// Before mapping can occur, we ensure the presence of the steering object,
        /// that the steering ability is enabled and that a pivot point is calculated at the touch position.
        /// 
        /// Next the delta touch position can be exposed to the NavigationPlatform.TransformMode mapping instructions.
        /// Currently, only the delta in y coordinates is mapped onto a zooming translation.
        /// </summary>
        private void MapSingleFingerZooming()
        {
            if (steering == null || !steeringSupportFlag)
                return;

            var thisTouch = touchContact0Buffer.touch.Value;

            // calculate pivot point for all other rotating modes
            if (!pivotPoint.HasValue && navModeChangedFlag)
                CalcPivotPoint(thisTouch.screenPosition);

            // Dragging down gives a positive delta, which zooms in. The pixel delta is clamped to
            // ±30 and divided by 30, so the input lies in [-1, 1]. For example, a 15 px downward
            // drag gives 0.5.
            float delta = -thisTouch.delta.y;
            // clamp to deadzone range and normalize to towards absolute max value of 30 = adaptable
            delta = Mathf.Clamp(delta, -30, 30) / 30;

            MapZoomInput(delta);
        }

        /// <summary>
        /// Performs each frame mapping of two finger movement onto zooming translation.
        /// 
        /// Only if TWO_TOUCH_SYNC_DIAMETRAL two finger based zooming gesture requested via NavMode contact history
        /// and updates NavigationPlatform.TransformMode's zooming interaction.
        /// 
        /// Before mapping can occur, we ensure the presence of the steering object,
        /// that the steering ability is enabled and that a pivot point is calculated between both touches.
        /// 
        /// Next the delta touch position can be exposed to the NavigationPlatform.TransformMode mapping instructions.
        /// A translation in forward and backward direction is applied depending on whether the two fingers are moving towards each other.
        /// </summary>
        private void MapTwoFingerZooming()
        {
            if (steering == null || !steeringSupportFlag)
                return;

            // change of distance between both contacts results in zooming

            var touch0 = touchContact0Buffer.touch.Value;
            var touch1 = touchContact1Buffer.touch.Value;

            var point0 = touch0.screenPosition;
            var point1 = touch1.screenPosition;

            // The last-frame positions are rebuilt from this frame's delta instead of being
            // stored, so the distance change covers exactly one frame.
            var lastPoint0 = point0 - touch0.delta;
            var lastPoint1 = point1 - touch1.delta;

            var distance = (point0 - point1).magnitude;
            var distanceLF = (lastPoint0 - lastPoint1).magnitude;

            // calculate pivot point for all other rotating modes
            if (!pivotPoint.HasValue && navModeChangedFlag)
                CalcPivotPoint(Vector2.Lerp(point0, point1, 0.5f));

            // Spreading the fingers gives a positive delta, which zooms in. For example, a gap
            // growing from 200 to 212 px gives 12/30 = 0.4.
            float delta = distance - distanceLF;
            delta = Mathf.Clamp(delta, -30, 30) / 30;
            MapZoomInput(delta);
        }

        /// <summary>
        /// Maps a normalized zoom input onto a translation of the steering component.
        /// 
        /// Without a pivot point the translation happens along the camera forward direction.
        /// With a pivot point the translation happens towards the pivot point, with a speed depending on its distance.
        /// </summary>
        /// <param name="input">Normalized zoom input.</param>
        private void MapZoomInput(float input)
        {
            if (!pivotPoint.HasValue)
            {
                // Without a pivot the zoom moves along the camera's local forward axis at the
                // steering default speed.
                steering.MapTranslationInput(Vector3.forward * input, 3, null, null);
                return;
            }

            // pivot point relative to the camera
            Vector3 localPivotPoint = Quaternion.Inverse(cameraGO.transform.rotation) * (pivotPoint.Value - cameraGO.transform.position);

            // scale speed with distance to the pivot point
            float speed = 5;
            // Dividing by the world scale keeps the speed in the scene's own units. At distance 4
            // the speed is 20. Below 1 the power 1.5 slows the approach sharply, for example 0.25
            // gives 5 × 0.125 = 0.625, so zooming never overshoots a nearby pivot.
            float distance = localPivotPoint.magnitude * (1f / transform.localScale.x);
            if (distance > 1)
                speed *= distance;
            else
                speed *= Mathf.Pow(distance, 1.5f);

            steering.MapTranslationInput(localPivotPoint.normalized * input, 3, speed, null);
        }

        /// <summary>
        /// Performs each frame mapping of two finger movement onto egocentric rotation.
        /// 
        /// Only if TWO_TOUCH_SYNC_PARALLEL two finger based rotation gesture requested via NavMode contact history.
        /// 
        /// Before mapping can occur, we ensure the presence of the steering object
        /// and that the steering ability is enabled.
        /// 
        /// Currently, we apply an egocentric rotation in the horizontal and vertical direction depending on finger movement.
        /// The rotation occurs around the main camera.
        /// </summary>
        private void MapTwoFingerEgocentricRotation()
        {
            if (steering == null || !steeringSupportFlag)
                return;

            // summed delta of both contacts results in rotation
            var touch0 = touchContact0Buffer.touch.Value;
            var touch1 = touchContact1Buffer.touch.Value;


            // delta rotation: map delta x -> delta y and delta y -> delta x since to be oriented at camera local origin
            Vector3 localEulerAnglesDelta = Vector3.zero;
            // Vertical finger motion drives pitch (x) and horizontal motion drives yaw (y). Each
            // finger is clamped to ±30 px and scaled by 0.2, so two fingers together give at most
            // 12 degrees per axis per frame.
            localEulerAnglesDelta.x += Mathf.Clamp(-touch0.delta.y, -30, 30) * 0.2f;
            localEulerAnglesDelta.y += Mathf.Clamp(touch0.delta.x, -30, 30) * 0.2f;
            localEulerAnglesDelta.x += Mathf.Clamp(-touch1.delta.y, -30, 30) * 0.2f;
            localEulerAnglesDelta.y += Mathf.Clamp(touch1.delta.x, -30, 30) * 0.2f;
            steering.MapRotationInput(localEulerAnglesDelta,
                                          cameraGO.transform.localToWorldMatrix);
        }

        /// <summary>
        /// Performs each frame mapping of two finger movement onto exocentric rotation.
        /// 
        /// Only if TWO_TOUCH_ASYNC two finger based rotation gesture requested via NavMode contact history.
        /// 
        /// Before mapping can occur, we ensure the presence of the steering object,
        /// that the steering ability is enabled and that a pivot point is calculated at the earliest touch contact.
        /// 
        /// Currently, we apply an exocentric rotation in the horizontal and vertical direction depending on the movement of the later finger.
        /// The rotation occurs around the pivot point or, if none was found, 
        /// around the ray origin of the earliest touch contact position.
        /// </summary>
        private void MapTwoFingerExocentricRotation()
        {
            if (steering == null || !steeringSupportFlag)
                return;

            // every next touch after the first rotates around the first
            var touch0 = touchContact0Buffer.touch.Value;
            var touch1 = touchContact1Buffer.touch.Value;

            // which touch is being used to drive pivot point rotation
            Touch? anchor = null;

            // rotate around the point at which the first finger touched the display
            Vector3 localEulerAnglesDelta = Vector3.zero;

            // The finger that touched first is the anchor. Only the later finger's motion rotates
            // the view, clamped to ±30 px times 0.3, which is at most 9 degrees per axis per
            // frame.
            if (touch0.startTime < touch1.startTime)
            {
                anchor = touch0;
                localEulerAnglesDelta.x += Mathf.Clamp(-touch1.delta.y, -30, 30) * 0.3f;
                localEulerAnglesDelta.y += Mathf.Clamp(touch1.delta.x, -30, 30) * 0.3f;

                // calculate pivot point for all other rotating modes
                if (!pivotPoint.HasValue && navModeChangedFlag)
                    CalcPivotPoint(touch0.screenPosition);
            }
            else
            {
                anchor = touch1;
                localEulerAnglesDelta.x += Mathf.Clamp(-touch0.delta.y, -30, 30) * 0.3f;
                localEulerAnglesDelta.y += Mathf.Clamp(touch0.delta.x, -30, 30) * 0.3f;

                // calculate pivot point for all other rotating modes
                if (!pivotPoint.HasValue && navModeChangedFlag)
                    CalcPivotPoint(touch1.screenPosition);
            }

            // if we already have a suitable pivot point, we want
            // to use it as pivot point movement reference
            if (pivotPoint.HasValue)
                steering.MapRotationInput(localEulerAnglesDelta,
                                              Matrix4x4.Translate(pivotPoint.Value));

            // otherwise we want to use the anchor touch point relative to the camera
            else if (anchor.HasValue)
            {
                // If no pivot point could be found, rotation centres on the anchor ray's origin on
                // the near plane.
                Ray ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(anchor.Value.screenPosition);
                steering.MapRotationInput(localEulerAnglesDelta,
                                              Matrix4x4.Translate(ray.origin));
            }
        }

        /// <summary>
        /// Performs each frame mapping of one finger movement onto default world manipulation.
        /// 
        /// Only if SINGLE_TOUCH single finger based world movement gesture requested via NavMode contact history.
        /// 
        /// First, we generate reference grab input matrices belonging to current frame and last frame positions of the first touch contact.
        /// 
        /// Next, we evaluate potential termination of the gesture when the touch ended this frame.
        /// </summary>
        private void MapWorldGrabInput()
        {
            if (worldGrab == null || !worldgrabSupportFlag)
                return;

            // generate current and last input frame local grab matrix
            GetTouchPointLocalMatrices(0, out Matrix4x4 pointerMat, out Matrix4x4 pointerMatLF);

            // map touch input during world grab
            worldGrab.UpdateSingleControllerWorldGrab(pointerMat, pointerMatLF);

            // stop grabbing if touch ends
            UnityEngine.InputSystem.EnhancedTouch.Touch touch = Touch.activeTouches[0];
            if(touch.ended == true)
            {
                worldGrab.StopWorldGrab();
            }

        }

        private void MapLookAroundInput()
        {
            if (attitudeSensor == null || steering == null)
                return;

            // On entering the mode, the reference is reset to the current attitude, so sensor
            // drift from earlier frames causes no jump.
            if (navModeChangedFlag)
                attitudeSensorValueLF = attitudeSensor.attitude.value;

            Quaternion attitudeSensorChange = Quaternion.Inverse(attitudeSensorValueLF) * attitudeSensor.attitude.value;
            // Negating x and y of the relative rotation mirrors the pitch and yaw direction of the
            // device attitude for the world transform. z and w are left unchanged.
            attitudeSensorChange.x *= -1;
            attitudeSensorChange.y *= -1;
            attitudeSensorValueLF = attitudeSensor.attitude.value;

            // rotate around the camera position
            var old = transform.localToWorldMatrix;
            // This gives the camera position in this transform's local frame. It is scaled by the
            // lossy x scale, so it assumes uniform scale.
            Matrix4x4 difftotalworldframe = old.inverse * cameraGO.transform.localToWorldMatrix;
            var offset = difftotalworldframe.GetPosition();
            offset *= old.lossyScale.x;
            // Shift, rotate, then shift back makes the rotation pivot around the camera instead of
            // this transform's origin. The constraints are applied before shifting back, so the
            // back-shift uses the constrained rotation.
            transform.localPosition += transform.localRotation * offset;
            transform.localRotation *= attitudeSensorChange;
            steering.HandleRotationConstraints();
            transform.localPosition -= transform.localRotation * offset;
        }

        private void CalcPivotPoint(Vector2 point)
        {
            // ScreenPointToRay maps the touch point into the display plane and casts a ray through it.
            Ray ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(point);

            // when using the contact position and orientation towards the world,
            // we construct a ray matrix from the ray origin and direction

            Matrix4x4 matW = Matrix4x4.Translate(ray.origin) * 
                             Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));

            // calculate the pivot point by intersecting the ray
            pivotPoint = steering.CalcPivotPoint(matW);

            // activate the pivot point so it can be used as the next intersection point
            if (pivotPoint.HasValue)
            {
                steering.EnablePivotPoint(true);
                steering.SetPivotPointTransform(pivotPoint.Value);
            }
        }
        #endregion // MAP_GESTURES_TO_NAV_INPUT

        /// <summary>
        /// Generates local touch contact transform matrices belonging to current and last frame position.
        /// 
        /// First we read the screen position out of the EnhancedTouch object and cast a ray through it.
        /// We generate the touch contact transform from the ray origin and direction
        /// and transform it into the local space of this transform.
        /// 
        /// The same is done for the last frame touch contact position.
        /// </summary>
        /// <param name="touchID">ID of the touch in currently registered touch contact list.</param>
        /// <param name="pointerMat">Parameter containing current frame world transform local touch contact transform matrix.</param>
        /// <param name="pointerMatLF">Parameter containing last frame world transform local touch contact transform matrix.</param>
        private void GetTouchPointLocalMatrices(int touchID, out Matrix4x4 pointerMat, out Matrix4x4 pointerMatLF)
        {
            UnityEngine.InputSystem.EnhancedTouch.Touch touch = UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches[touchID];
            Vector2 screenPoint = touch.screenPosition;
            Vector2 screenPointLF = screenPoint - touch.delta;

            // world to local transformation of this transform
            Matrix4x4 requestedTransformation = transform.worldToLocalMatrix;

            // world transformed pointer position component
            Ray ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(screenPoint);
            pointerMat = Matrix4x4.Translate(ray.origin) *
                         Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
            pointerMat = requestedTransformation * pointerMat;

            // world transformed pointer position component
            ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(screenPointLF);
            pointerMatLF = Matrix4x4.Translate(ray.origin) *
                         Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
            pointerMatLF = requestedTransformation * pointerMatLF;
        }

        /// <summary>
        /// Performs teleport ray registration and intersection evaluation, 
        /// and hit targetpoint visualization to show the teleportation hit loaction
        /// </summary>
        private void MapTeleportInput()
        {
            if (!teleportSupportFlag || teleport == null)
                return;

            // Teleport only starts from OFF. A ray that hits switches to TRANSITION. A miss goes
            // back to OFF in the same frame, so no target visual stays behind.
            if(teleport.teleportState == Teleport.TeleportState.OFF)
            {
                teleport.SetTeleportState(Teleport.TeleportState.INSTANT_DEF);
                UpdateTeleportRay();
                if (teleport.hitFlag)
                {
                    teleport.SetTeleportState(Teleport.TeleportState.TRANSITION);
                    return;
                }
                teleport.SetTeleportState(Teleport.TeleportState.OFF);
            }
        }

        void UpdateTeleportRay()
        {
            // The ray uses the last recorded activation position, because no finger is down when
            // DOUBLETAP_RELEASED runs.
            Vector2? screenPoint = touchContact0Buffer.GetLastActivationFrame()?.screenPosition;

            if (screenPoint == null)
                return;

            Ray ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(screenPoint.Value);

            // we construct a ray we can use for intersection
            Matrix4x4 ray_matW = Matrix4x4.Translate(ray.origin) *
                                 Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));

            teleport.UpdateTeleportRayAndCalcIntersection(ray_matW);

            teleport.UpdateCurrentTargetPoseVisualization();
        }

        public void OnScaleInputEvent(float value)
        {
            if (steering == null)
                return;

            // The input is clamped to ±50 and normalized, then scaled to at most ±3. For example,
            // 25 gives 1.5.
            value = Mathf.Clamp(value, -50, 50) / 50;
            value *= 3;

            steering.MapScaleInput(value,
                                   cameraGO.transform.localToWorldMatrix);
        }

        /// <summary>
        /// Sets the ray length of the teleport target selector.
        /// </summary>
        public override void SetFarClip(float value)
        {
            teleport.targetSelector.rayLength = value;
        }
    }
}
