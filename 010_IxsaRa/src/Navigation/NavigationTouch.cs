/*
 * Turns touchscreen contacts into camera navigation. Each frame Update records up to three touches
 * into per-slot TouchContactBuffers, classifies the gesture into a NavMode, and hands the touches
 * to one mapping routine: world grab, one-finger or pinch zoom, teleport, or a two-finger rotation
 * around the camera or around a pivot. SetNavMode is the single place where the mode changes; it
 * stops any grab and clears the pivot, and navModeChangedFlag stays raised until LateUpdate so a
 * pivot is computed only on a mode's first frame. Init must run before Update, because it creates
 * the buffers and enables enhanced touch.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;


namespace IxsaRa.Navigation
{
    public class NavigationTouch : NavigationBaseClass
    {
        /// <summary>
        /// Steering, teleport and world grab left unassigned in the inspector are added and given
        /// defaults by Init; assigned ones keep their own settings.
        /// </summary>
        [SerializeField] private Steering steering;
        [SerializeField] private Teleport teleport;
        [SerializeField] private WorldGrab worldGrab;
        /// <summary>
        /// World-space point that zoom and exocentric rotation move around; null means no pivot. It
        /// is set only by CalcPivotPoint and cleared by every mode change.
        /// </summary>
        private Vector3? pivotPoint;
        private NavMode navMode = NavMode.OFF;
        /// <summary>
        /// Raised by SetNavMode during Update and cleared in LateUpdate, so the mapping routines
        /// see it only on the frame the mode was entered.
        /// </summary>
        private bool navModeChangedFlag;
        /// <summary>
        /// One history per touch slot, fed from Touch.activeTouches indices 0, 1 and 2.
        /// </summary>
        TouchContactBuffer touchContact0Buffer, touchContact1Buffer, touchContact2Buffer;
        
        enum NavMode
        {
            OFF, SINGLE_TOUCH, DOUBLETAP_HOLD, DOUBLETAP_RELEASED,
            TWO_TOUCH_SYNC_DIAMETRAL, TWO_TOUCH_SYNC_PARALLEL,
            TWO_TOUCH_ASYNC,
        }

        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// Camera and raycast references are reassigned on every call, even for components that
        /// were already present, so they follow the current camera.
        /// </summary>
        public override void Init()
        {
            if (steering == null)
            {
                steering = gameObject.AddComponent<Steering>();
                steering.navigationPlatform = this.navigationPlatform;
                steering.rayLength = 1000;
                steering.SetRotationMode(Steering.RotMode.YAW_PITCH);
            }
            steering.mainCamera = cameraGO;
            steering.cameraRaycast = NavigationInitializer.instance.cameraRaycast;
            if (teleport == null)
            {
                teleport = gameObject.AddComponent<Teleport>();
                teleport.navigationPlatform = this.navigationPlatform;
                teleport.intersectionMode = Teleport.IntersectionMode.LINE;
                teleport.transitionType = NavigationPlatform.TransitionType.INTERPOLATION;
                teleport.keepUserScale = false;
            }
            teleport.mainCamera = cameraGO;
            teleport.targetSelector = targetSelector;
            // Teleport targeting reaches as far as the camera can render; SetFarClip keeps this in
            // step later.
            teleport.targetSelector.rayLength = cameraGO.GetComponent<Camera>().farClipPlane;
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
            // Touch.activeTouches stays empty unless enhanced touch support is enabled, so every
            // gesture depends on this call.
            EnhancedTouchSupport.Enable();
            touchContact0Buffer = new(1f);
            touchContact1Buffer = new(1f);
            touchContact2Buffer = new(1f);
        }
        
        /// <summary>
        /// The order matters: buffers are updated first so classification sees this frame, and the
        /// mode is set before dispatch so a new mode acts in the same frame. OFF has no case and
        /// does nothing.
        /// </summary>
        private void Update()
        {
            UpdateTouchStateBuffer();
            
            CalcTouchInteractionState();
            switch (navMode)
            {
                case NavMode.SINGLE_TOUCH:
                    MapWorldGrabInput();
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
            navModeChangedFlag = false;
        }
        
        /// <summary>
        /// Every slot receives a frame each update, with an empty touch when that finger is absent,
        /// so the histories advance in time. A fourth or later finger is not recorded.
        /// </summary>
        void UpdateTouchStateBuffer()
        {
            float time = Time.time;
            if (Touch.activeTouches.Count > 0)
                AddTouchContactFrame(time, touchContact0Buffer, Touch.activeTouches[0]);
            else AddTouchContactFrame(time, touchContact0Buffer);
            if (Touch.activeTouches.Count > 1)
                AddTouchContactFrame(time, touchContact1Buffer, Touch.activeTouches[1]);
            else AddTouchContactFrame(time, touchContact1Buffer);
            if (Touch.activeTouches.Count > 2)
                AddTouchContactFrame(time, touchContact2Buffer, Touch.activeTouches[2]);
            else AddTouchContactFrame(time, touchContact2Buffer);
        }
        /// <summary>
        /// Each frame also stores whether the pointer hit a UI element, which the teleport check
        /// reads back later.
        /// </summary>
        void AddTouchContactFrame(float time, TouchContactBuffer history, Touch? touch = default)
        {
            history.AddTouchContactFrame(time, touch, uiElementIntersectedFlag);
        }
        
        void CalcTouchInteractionState()
        {
            // With no fingers down the mode only changes when the buffer reports OFF or a released
            // double tap. In any other buffer state the previous mode is kept.
            if (Touch.activeTouches.Count == 0)
            {
                if (touchContact0Buffer.state == TouchContactBuffer.State.OFF)
                {
                    SetNavMode(NavMode.OFF);
                }
                else if (touchContact0Buffer.state == TouchContactBuffer.State.DOUBLETAP_RELEASED)
                {
                    var lastActivation = touchContact0Buffer.GetLastActivationFrame();
                    if (lastActivation == null)
                    {
                        SetNavMode(NavMode.DOUBLETAP_RELEASED);
                    }
                    else if (lastActivation != null && lastActivation.Value.uiElementIntersectedFlag == false)
                    {
                        SetNavMode(NavMode.DOUBLETAP_RELEASED);
                    }
                }
            }
            else if (Touch.activeTouches.Count == 1) 
            {
                if (touchContact0Buffer.state == TouchContactBuffer.State.HOLD)
                {
                    var touch = touchContact0Buffer.touch.Value;
                    // Starting a grab from OFF needs a fresh touch. A finger left on the screen
                    // after a two-finger gesture switches to grab through the next branch instead.
                    if (navMode == NavMode.OFF && touch.phase == UnityEngine.InputSystem.TouchPhase.Began)
                    {
                        SetNavMode(NavMode.SINGLE_TOUCH);
                    }
                    else if (navMode == NavMode.TWO_TOUCH_SYNC_PARALLEL || navMode == NavMode.TWO_TOUCH_SYNC_DIAMETRAL || navMode == NavMode.TWO_TOUCH_ASYNC)
                    {
                        SetNavMode(NavMode.SINGLE_TOUCH);
                    }
                }
                else if (touchContact0Buffer.state == TouchContactBuffer.State.DOUBLETAP_HOLD)
                {
                    SetNavMode(NavMode.DOUBLETAP_HOLD);
                }
            }
            else if (Touch.activeTouches.Count == 2)
            {
                // Two fingers are sync if they landed within 0.15 of each other, for example at
                // 1.00 and 1.10; landing at 1.00 and 1.30 makes them async.
                if (touchContact0Buffer.state == TouchContactBuffer.State.HOLD && touchContact1Buffer.state == TouchContactBuffer.State.HOLD)
                {
                    double touch0t = touchContact0Buffer.touch.Value.startTime;
                    double touch1t = touchContact1Buffer.touch.Value.startTime;
                    if (Mathf.Abs((float)(touch0t - touch1t)) <= .15f)
                    {
                        Vector2 averageDelta0 = touchContact0Buffer.GetAverageDelta(.15f);
                        Vector2 averageDelta1 = touchContact1Buffer.GetAverageDelta(.15f);

                        float averageMovemntForSyncThreshold = .75f;
                        // Below the 0.75 movement threshold for either finger the mode is left as
                        // it is, so classification waits until both fingers really move.
                        if (averageDelta0.magnitude >= averageMovemntForSyncThreshold && averageDelta1.magnitude >= averageMovemntForSyncThreshold)
                        {
                            // Fingers moving apart or toward each other (angle of 90° or more)
                            // count as a pinch. Fingers moving roughly the same way count as a
                            // parallel drag.
                            if (Vector2.Angle(averageDelta0, averageDelta1) >= 90f)
                            {
                                SetNavMode(NavMode.TWO_TOUCH_SYNC_DIAMETRAL);
                            }
                            else
                            {
                                SetNavMode(NavMode.TWO_TOUCH_SYNC_PARALLEL);
                            }
                        }
                    }
                    else
                    {
                        SetNavMode(NavMode.TWO_TOUCH_ASYNC);
                    }
                }
            }
            else if (Touch.activeTouches.Count > 2)
            {
                SetNavMode(NavMode.OFF);
            }
        }
        
        /// <summary>
        /// Does nothing when the mode is unchanged. Leaving OFF is refused while the UI, an input
        /// field or a navigation block is active, but switches between other modes are not checked.
        /// A switch always ends the world grab and drops the pivot before the new mode is stored.
        /// </summary>
        private void SetNavMode(NavMode navMode)
        {
            if (this.navMode ==  navMode) return;
            if (this.navMode == NavMode.OFF)
            {
                if (uiElementIntersectedFlag || inputFieldSelectedFlag || navigationBlockedFlag) return;
            }
            navModeChangedFlag = true;
            worldGrab.StopWorldGrab();
            if (pivotPoint != null)
            {
                steering.EnablePivotPoint(false);
                pivotPoint = null;
            }
            this.navMode = navMode;
            Debug.Log("New Nav Mode: " + this.navMode);
            if (this.navMode == NavMode.SINGLE_TOUCH)
            {
                // The grab is anchored to touch 0's current pose so that later updates move the
                // world relative to where the finger first landed.
                GetTouchPointLocalMatrices(0, out Matrix4x4 pointerMat,  out Matrix4x4 pointerMatLF);
                worldGrab.StartSingleControllerWorldGrab(pointerMat, pointerMatLF);
            }
        }
        private void MapSingleFingerZooming()
        {
            if (steering == null || steeringSupportFlag == false) return;
            
            Touch touch0 = touchContact0Buffer.touch.Value;
            // A pivot is only tried on the mode's first frame. If steering finds none, the zoom
            // falls back to camera-forward movement for the rest of the gesture.
            if (pivotPoint == null) if (navModeChangedFlag) CalcPivotPoint(touch0.screenPosition);
            
            // Dragging downward gives positive input. The value is clamped to ±30 pixels and then
            // normalised, so delta.y = -45 becomes 30 and then 1.
            float input = -touch0.delta.y;
            input = Mathf.Clamp(input, -30f, 30f) / 30f;
            MapZoomInput(input);
        }
        
        private void MapTwoFingerZooming()
        {
            if (steering == null || steeringSupportFlag == false) return;

            Touch touch0 = touchContact0Buffer.touch.Value;
            Touch touch1 = touchContact1Buffer.touch.Value;
            Vector2 screenSpacePosition0 = touch0.screenPosition;
            Vector2 screenSpacePosition1 = touch1.screenPosition;
            // Subtracting the frame delta gives each finger's previous position, so the pinch
            // change can be measured frame to frame.
            Vector2 screenSpacePosition0Prev = screenSpacePosition0 - touch0.delta;
            Vector2 screenSpacePosition1Prev = screenSpacePosition1 - touch1.delta;
            float delta = (screenSpacePosition0 - screenSpacePosition1).magnitude;
            float deltaPrev = (screenSpacePosition0Prev - screenSpacePosition1Prev).magnitude;
            
            
            if (pivotPoint == null) if (navModeChangedFlag) CalcPivotPoint(Vector2.Lerp(screenSpacePosition0, screenSpacePosition1, .5f));
            
            // A spread from 190 to 200 pixels gives 10/30 ≈ 0.33, which moves toward the pivot.
            // Pinching in gives negative input.
            float input = delta - deltaPrev;
            input = Mathf.Clamp(input, -30f, 30f) / 30f;
            MapZoomInput(input);
        }
        
        private void MapZoomInput(float input)
        {
            if (pivotPoint == null)
            {
                // With no pivot, the camera moves along its own forward axis.
                steering.MapTranslationInput(Vector3.forward * input, 3f);
            }
            else
            {
                // The vector to the pivot is expressed in the camera's orientation, so movement
                // heads straight at the pivot point.
                Vector3 mappedPoint = (Quaternion.Inverse(cameraGO.transform.rotation) * (pivotPoint.Value - cameraGO.transform.position));
                            
                float speedMultiplier = 5f;
                // Speed grows with the pivot distance divided by this object's x scale. Above 1 it
                // is linear: distance 4 at scale 2 gives 5·2 = 10. Below 1 it is raised to the
                // power 1.5: 0.5 gives 5·0.354 ≈ 1.77, which slows the approach as the pivot gets
                // close.
                float customScaleFactor = mappedPoint.magnitude * (1f / transform.localScale.x);
                if (customScaleFactor > 1f) 
                    speedMultiplier *= customScaleFactor;
                else speedMultiplier *= Mathf.Pow( customScaleFactor, 1.5f);
                steering.MapTranslationInput(mappedPoint.normalized * input, 3f, speedMultiplier);
            }
        }
        
        private void MapTwoFingerEgocentricRotation()
        {
            if (steering == null || steeringSupportFlag == false) return;
            Touch touch0 = touchContact0Buffer.touch.Value;
            Touch touch1 = touchContact1Buffer.touch.Value;

            Vector3 input = Vector3.zero;
            // Both fingers add to the rotation: vertical drag drives x and horizontal drag drives
            // y, each clamped to ±30 and scaled by 0.2, so one axis can reach 12 per frame.
            input.x += Mathf.Clamp(-touch0.delta.y, -30f, 30f) * .2f;
            input.y += Mathf.Clamp(touch0.delta.x, -30f, 30f) * .2f;
            input.x += Mathf.Clamp(-touch1.delta.y, -30f, 30f) * .2f;
            input.y += Mathf.Clamp(touch1.delta.x, -30f, 30f) * .2f;
            steering.MapRotationInput(input, cameraGO.transform.localToWorldMatrix);
        }
        /// <summary>
        /// The finger that landed first is the anchor and sets the pivot. Only the later finger's
        /// drag turns the view, scaled by 0.3.
        /// </summary>
        private void MapTwoFingerExocentricRotation()
        {
            if (steering == null || steeringSupportFlag == false) return;
            Touch touch0 = touchContact0Buffer.touch.Value;
            Touch touch1 = touchContact1Buffer.touch.Value;
            
            Touch? firstTouch = default;
            
            Vector3 input = Vector3.zero;
            if (touch0.startTime < touch1.startTime)
            {
                firstTouch = touch0;
                input.x += Mathf.Clamp(-touch1.delta.y, -30f, 30f) * .3f;
                input.y += Mathf.Clamp(touch1.delta.x, -30f, 30f) * .3f;
                
                if (pivotPoint == null) if (navModeChangedFlag) CalcPivotPoint(touch0.screenPosition);
            }
            else
            {
                firstTouch = touch1;
                input.x += Mathf.Clamp(-touch0.delta.y, -30f, 30f) * .3f;
                input.y += Mathf.Clamp(touch0.delta.x, -30f, 30f) * .3f;
                
                if (pivotPoint == null) if (navModeChangedFlag) CalcPivotPoint(touch1.screenPosition);
            }
            if (pivotPoint != null)
            {
                // The pivot point is passed as a pure translation matrix, so rotation happens
                // around that point.
                steering.MapRotationInput(input, Matrix4x4.Translate(pivotPoint.Value));
            }
            else
            {
                if (firstTouch != null)
                {
                    if (firstTouch != null)
                    {
                        // Without a pivot, the view rotates around the anchor finger's ray origin
                        // on the camera's near side.
                        var ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(firstTouch.Value.screenPosition);
                        
                        steering.MapRotationInput(input, Matrix4x4.Translate(ray.origin));
                    }
                }
            }
        }
        
        private void MapWorldGrabInput()
        {
            // Grab input is the finger's pose this frame and last frame, both in this object's
            // local space. The grab stops when the finger lifts.
            if (worldGrab == null || worldgrabSupportFlag == false) return;
            
            GetTouchPointLocalMatrices(0, out Matrix4x4 pointerMat, out Matrix4x4 pointerMatLF);
            worldGrab.UpdateSingleControllerWorldGrab(pointerMat, pointerMatLF);
            
            Touch touch0 = Touch.activeTouches[0];
            if (touch0.ended)
            {
                worldGrab.StopWorldGrab();
            }
        }
        
        private void CalcPivotPoint(Vector2 point)
        {
            var ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(point);
            // Builds a ray pose with the z axis along the view ray and the up vector kept toward
            // world up, for steering to intersect with the scene.
            Matrix4x4 mat = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
            pivotPoint = steering.CalcPivotPoint(mat);
            if (pivotPoint != null) 
            {
                // The pivot is enabled and positioned only when steering actually found an
                // intersection.
                steering.EnablePivotPoint(true);
                steering.SetPivotPointTransform(pivotPoint.Value);
            }
        }
        
        /// <summary>
        /// The outputs are the pointer pose at the touch's current and previous screen positions,
        /// both mapped into this transform's local space so the grab can follow the finger's motion
        /// as the world moves.
        /// </summary>
        private void GetTouchPointLocalMatrices(int touchID, out Matrix4x4 pointerMat, out Matrix4x4 pointerMatLF)
        {
            Touch touch0 = Touch.activeTouches[touchID];
            Vector2 screenSpacePosition0 = touch0.screenPosition;
            Vector2 screenSpacePosition0Prev = screenSpacePosition0 - touch0.delta;
            Matrix4x4 worldToLocalMat = this.transform.worldToLocalMatrix;
            
            var ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(screenSpacePosition0);
            pointerMat = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
            pointerMat = worldToLocalMat * pointerMat;
                         
            ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(screenSpacePosition0Prev);
            pointerMatLF = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
            pointerMatLF = worldToLocalMat * pointerMatLF;
        }
        
        
        private void MapTeleportInput()
        {
            // Aims from the screen position of the last activation frame, meaning the tap that
            // finished the double tap, not the current touch.
            void UpdateTeleportRay()
            {
                Vector2? lastTouchPosition = touchContact0Buffer.GetLastActivationFrame()?.screenPosition;
                if (lastTouchPosition == null) return;
                var ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(lastTouchPosition.Value);
                        
                Matrix4x4 teleportRayPose = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
                teleport.UpdateTeleportRayAndCalcIntersection(teleportRayPose);
                teleport.UpdateCurrentTargetPoseVisualization();
            }
            
            if (teleportSupportFlag == false || teleport == null) return;
            // A teleport is only attempted while teleport is OFF. It probes the target and starts
            // the transition on a hit, or returns to OFF on a miss. While the mode stays
            // DOUBLETAP_RELEASED, it tries again each frame that teleport is back at OFF.
            if (teleport.teleportState == Teleport.TeleportState.OFF)
            {
                teleport.SetTeleportState(Teleport.TeleportState.INSTANT_DEF);
                UpdateTeleportRay();
                if (teleport.hitFlag)
                {
                    teleport.SetTeleportState(Teleport.TeleportState.TRANSITION);
                }
                else
                {
                    teleport.SetTeleportState(Teleport.TeleportState.OFF);
                }
            }
        }

        #region UI_EVENTS
        
        public void OnScaleInputEvent(float value)
        {
            if (steering == null) return;
            
            float maxInputScreenSpace = 50f;
            // A value of 25 gives 25/50 = 0.5 and then 1.5 after the factor of 3. Anything beyond
            // ±50 saturates at ±3.
            float input = Mathf.Clamp(value, -maxInputScreenSpace, maxInputScreenSpace) / maxInputScreenSpace;

            input *= 3f; // maxSpeed
            steering.MapScaleInput(input, cameraGO.transform.localToWorldMatrix);
        }
        
        public override void SetFarClip(float value)
        {
            teleport.targetSelector.rayLength = value;
        }
        
        #endregion
    }
}
