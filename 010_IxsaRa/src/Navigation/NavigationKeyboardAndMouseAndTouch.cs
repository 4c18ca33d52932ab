/*
 * Turns desktop keyboard and mouse input and multi-touch gestures into commands for the steering,
 * world grab, teleport and ground-following components. Each frame, Update stores a reference
 * pose. Unless an input field has focus, it polls reset and horizon keys and runs the mouse
 * mappings allowed by the support flags. It then records up to three touch contacts into history
 * buffers, classifies them into a NavMode and runs exactly one touch mapper. Mouse and touch share
 * pivotPoint, set by CalcPivotPoint and cleared by DeactivatePivotPoint. navModeChangedFlag lives
 * from SetNavMode until LateUpdate, and Init must run before Update.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace IxsaRa.Navigation
{
    /// <summary>
    /// This class provides navigation support for mouse, keyboard and multi-touch input.<br/>
    /// </summary>
    public class NavigationKeyboardAndMouseAndTouch : NavigationBaseClass
    {
        /// <summary>
        /// When left unassigned, Init adds a Steering component with ray length 1000 and yaw-pitch
        /// rotation; an assigned one keeps its inspector settings.
        /// </summary>
        [SerializeField]
        private Steering steering;

        /// <summary>
        /// When left unassigned, Init adds a Teleport component using line intersection and
        /// interpolated transitions.
        /// </summary>
        [SerializeField]
        private Teleport teleport;

        /// <summary>
        /// When left unassigned, Init adds a ray-mode WorldGrab component; Init always subscribes
        /// to its active event.
        /// </summary>
        [SerializeField]
        private WorldGrab worldGrab;

        /// <summary>
        /// If unassigned, Init looks for one on the same object and the field may stay null; every
        /// use below checks for null first.
        /// </summary>
        [SerializeField]
        private Groundfollowing groundfollowing;

        /// <summary>
        /// Time.time of the last teleport key press. A release within 0.3 s of it is an instant
        /// teleport; holding longer enters aiming mode.
        /// </summary>
        private float teleportActivationTime;
        /// <summary>
        /// Cursor position of the previous frame. It is written at the very end of Update, so
        /// MapWorldGrabInput still reads last frame's value here.
        /// </summary>
        private Vector2 mousePosLF = Vector2.zero;
        /// <summary>
        /// World-space pivot, or null when none is active. Scroll zoom, middle+right orbiting,
        /// touch zooming and exocentric touch rotation all read and reset this one value.
        /// </summary>
        private Vector3? pivotPoint;
        /// <summary>
        /// Time of the last accepted scroll step; the scroll pivot is released once 0.5 s pass
        /// without scrolling.
        /// </summary>
        private float lastScrollInputTime;

        /// <summary>
        /// Touch gesture currently being mapped; CalcTouchInteractionState picks it and only
        /// SetNavMode assigns it.
        /// </summary>
        private enum NavMode
        {
            OFF,                        //no touch navigation is active for all fingers
            SINGLE_TOUCH,               //one finger movement is used in world grab navigation mode 
            DOUBLETAP_HOLD,             //double tap is held at the start of the first finger (supports exocentric pan) or in the middle
            DOUBLETAP_RELEASED,         //double tap is released at the start of the first finger (supports exocentric pan) or in the middle
            TWO_TOUCH_SYNC_DIAMETRAL,   //zooming 
            TWO_TOUCH_SYNC_PARALLEL,    //egocentric rotation towards the same direction
            TWO_TOUCH_ASYNC,            //exocentric rotation or exocentric pan if double tap is used
        }

        /// <summary>
        /// Read by Update's switch to pick the single touch mapper run each frame.
        /// </summary>
        private NavMode navMode;
        /// <summary>
        /// True only in the frame a mode change happened: SetNavMode sets it before Update's switch
        /// runs, and LateUpdate clears it. Mappers use it to place a pivot once per gesture.
        /// </summary>
        private bool navModeChangedFlag;

        /// <summary>
        /// Either flag being true keeps ground following blocked; see
        /// AggregateGroundfollowingBlockedState.
        /// </summary>
        private bool worldGrabActiveFlag = false;
        private bool transitionActiveFlag = false;

        [Header("Keyboard and Mouse Input")]
        public InputActionProperty navigationResetKeyIA;
        public InputActionProperty horizonAlignmentKeyIA;
        public InputActionProperty rotationModeKeyIA;
        public InputActionProperty mouseScreenSpacePosIA;
        public InputActionProperty mouseDeltaIA;
        public InputActionProperty mouseScrollIA;
        public InputActionProperty mouseButtonLeftIA;
        public InputActionProperty mouseButtonMiddleIA;
        public InputActionProperty mouseButtonRightIA;
        public InputActionProperty translate3DIA;
        public InputActionProperty rotate3DIA;
        public InputActionProperty scaleIA;
        public InputActionProperty sprintModeKeyIA;
        public InputActionProperty teleportKeyIA;
        public InputActionProperty alternativeModeIA;
        public InputActionProperty toggleGroundfollowingIA;

        /// <summary>
        /// One history buffer per contact slot 0 to 2. Each frame adds a frame to every slot, an
        /// empty one when the slot has no touch.
        /// </summary>
        private TouchContactBuffer touchContact0Buffer;
        private TouchContactBuffer touchContact1Buffer;
        private TouchContactBuffer touchContact2Buffer;

        /// <summary>
        /// This method initializes all navigation techniques for the object.
        /// </summary>
        public override void Init()
        {
            // Registered first so transition events update transitionActiveFlag and the
            // ground-following block.
            navigationPlatform.RegisterTransitionEventListener(OnTransitionEvent);

            // Defaults apply only to a component created here; the camera and raycast references
            // below are set whether or not the component was assigned.
            if (steering == null)
            {
                steering = gameObject.AddComponent<Steering>(); //this object is expected to have a Steering component
                steering.navigationPlatform = navigationPlatform;
                steering.rayLength = 1000;
                steering.SetRotationMode(Steering.RotMode.YAW_PITCH);
            }

            steering.mainCamera = cameraGO;
            steering.cameraRaycast = NavigationInitializer.instance.cameraRaycast;

            // Saved speeds override the steering velocities whenever the keys exist, including on
            // an assigned component.
            if (PlayerPrefs.HasKey("TranslationVelocity")) { steering.transVel = PlayerPrefs.GetFloat("TranslationVelocity"); }
            if (PlayerPrefs.HasKey("RotationVelocity")) { steering.rotVel = PlayerPrefs.GetFloat("RotationVelocity"); }

            if (teleport == null)
            {
                teleport = gameObject.AddComponent<Teleport>(); //this object is expected to have the Teleport component
                teleport.navigationPlatform = navigationPlatform;
                teleport.intersectionMode = Teleport.IntersectionMode.LINE;
                teleport.transitionType = NavigationPlatform.TransitionType.INTERPOLATION;
                teleport.keepUserScale = false;
            }

            teleport.mainCamera = cameraGO;
            teleport.targetSelector = targetSelector;
            // The teleport target ray reaches the camera far clip plane; SetFarClip updates the
            // same selector later. cameraGO must carry a Camera component.
            teleport.targetSelector.rayLength = cameraGO.GetComponent<Camera>().farClipPlane;

            if (worldGrab == null)
            {
                worldGrab = gameObject.AddComponent<WorldGrab>(); //this object is expected to have a WorldGrab component
                worldGrab.grabMode = WorldGrab.GrabMode.RAY;
                worldGrab.rayLength = 1000;
                worldGrab.useFallbackIntersectionClosestPixelInCameraSpace = true; //to work underwater
            }

            // This listener feeds worldGrabActiveFlag, which in turn blocks ground following while
            // a grab is active.
            worldGrab.activeEvent.AddListener(OnWorldGrabActiveEvent);
            worldGrab.mainCameraGO = cameraGO;
            worldGrab.cameraRaycast = NavigationInitializer.instance.cameraRaycast;
            worldGrab.depthSamplingCameraRaycast = NavigationInitializer.instance.depthSamplingCameraRaycast;

            if (groundfollowing == null)
            {
                groundfollowing = gameObject.GetComponent<Groundfollowing>();
            }

            //enable enhanced touch (only once)
            EnhancedTouchSupport.Enable();
            // Each Init replaces all three buffers, discarding any recorded touch history.
            touchContact0Buffer = new TouchContactBuffer(1.0f);
            touchContact1Buffer = new TouchContactBuffer(1.0f);
            touchContact2Buffer = new TouchContactBuffer(1.0f);

        }

        /// <summary>
        /// This method is called once per frame.<br/>
        /// </summary>
        void Update()
        {
            // The reference pose is stored before any mapping moves the platform this frame;
            // CheckForManualNavigationInput runs after all of them.
            StoreCurrentNavigationPoseAsReference();

            // With an input field focused, every keyboard and mouse mapping is skipped; touch
            // classification, touch mappers and ground following still run.
            if(!inputFieldSelectedFlag)
            {
                UpdateNavigationReset();
                UpdateHorizonAlignment();

                if(steeringSupportFlag)
                {
                    MapSteeringInput();
                }

                if(worldgrabSupportFlag)
                {
                    MapWorldGrabInput();
                }

                if(teleportSupportFlag)
                {
                    MapTeleportInput();
                }
            }

            // The buffers must be filled before classification, because CalcTouchInteractionState
            // and the mappers read this frame's buffer states and touches.
            UpdateTouchStateBuffer();
            CalcTouchInteractionState();

            // Exactly one touch mapper runs per frame; OFF maps nothing.
            switch(navMode)
            {
                case NavMode.SINGLE_TOUCH:
                    MapWorldGrabInputFromTouch();
                    break;
                case NavMode.DOUBLETAP_HOLD:
                    MapSingleFingerZooming();
                    break;
                case NavMode.DOUBLETAP_RELEASED:
                    MapTeleportInputFromTouch();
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

            CheckForManualNavigationInput();

            if(groundfollowing != null)
            {
                if(toggleGroundfollowingIA.action.WasPressedThisFrame())
                {
                    // Toggles ground following, passing true as the second argument.
                    groundfollowing.SetEnabledFlag(!groundfollowing.GetEnabledFlag(), true);
                }

                groundfollowing.GroundfollowingUpdate();
            }

            // Stored last so the next frame's world grab sees it as the previous cursor position.
            mousePosLF = mouseScreenSpacePosIA.action.ReadValue<Vector2>(); 
        }

        void LateUpdate()
        {
            // Runs after every Update, so a mode change is visible to the mappers for exactly one
            // frame.
            navModeChangedFlag = false;
        }

        /// <summary>
        /// This method trigger the navigation reset.
        /// </summary>
        private void UpdateNavigationReset()
        {
            if (navigationResetKeyIA.action.WasPressedThisFrame())
            {
                navigationPlatform.TriggerNavigationReset();
            }
        }

        /// <summary>
        /// This method triggers horizon alignment.
        /// </summary>
        private void UpdateHorizonAlignment()
        {
            if (steering == null) { return; }

            if (horizonAlignmentKeyIA.action.WasPressedThisFrame())
            {
                steering.TriggerHorizontalAlignment(NavigationPlatform.TransitionType.INTERPOLATION);
            }
        }

        /// <summary>
        /// This method calculates the pivot point and can enable it.
        /// </summary>
        /// <param name="pivotPointPos"></param>
        private void CalcPivotPoint(Vector2 pivotPointPos)
        {
            // Builds a pose at the camera ray origin looking along the ray through the given
            // screen point; Steering resolves the pivot from it.
            Ray ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(pivotPointPos);

            Matrix4x4 pose = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));

            pivotPoint = steering.CalcPivotPoint(pose);

            // When Steering finds no pivot, pivotPoint becomes null and nothing is enabled.
            if (pivotPoint != null)
            {
                steering.EnablePivotPoint(true);
                steering.SetPivotPointTransform(pivotPoint.Value, null, null);
            }           
        }

        /// <summary>
        /// This method deactivates the pivot point.
        /// </summary>
        private void DeactivatePivotPoint()
        {
            // Only acts when a pivot exists, so repeated calls from several mappers do nothing
            // after the first.
            if (pivotPoint != null)
            {
                pivotPoint = null;
                steering.EnablePivotPoint(false);
            }
        }

        /// <summary>
        /// This method maps the mouse and keyboard input to steering.
        /// </summary>
        private void MapSteeringInput()
        {
            if (steering == null) { return; }

            // The cursor is shown each frame and hidden again below only while mouse-look is
            // active.
            Cursor.visible = true;

            // The key moves NONE to YAW_PITCH and YAW_PITCH to YAW; pressing it in YAW changes
            // nothing.
            if (rotationModeKeyIA.action.WasPressedThisFrame())
            {
                if (steering.rotMode == Steering.RotMode.NONE)
                {
                    steering.SetRotationMode(Steering.RotMode.YAW_PITCH);
                }
                else if (steering.rotMode == Steering.RotMode.YAW_PITCH)
                {
                    steering.SetRotationMode(Steering.RotMode.YAW);
                }
            }

            Vector2 mousePos = mouseScreenSpacePosIA.action.ReadValue<Vector2>();

            // Middle press places a pivot under the cursor and release clears it; middle held
            // alone also drives the world grab in MapWorldGrabInput.
            if (mouseButtonMiddleIA.action.WasPressedThisFrame())
            {                   
                CalcPivotPoint(mousePos);
            }

            if (mouseButtonMiddleIA.action.WasReleasedThisFrame())
            {              
                DeactivatePivotPoint();                
            }

            Vector3 transXZInput = translate3DIA.action.ReadValue<Vector3>();
            Vector3 rotYPInput = rotate3DIA.action.ReadValue<Vector3>();

            // Vertical translation and pitch compete: only the larger magnitude survives. Example:
            // translation y 0.8 and pitch 0.3 keeps only translation. Equal values, including both
            // zero, drop both. With the alternative-mode key held, translation y is dropped and
            // pitch kept.
            if (alternativeModeIA.action.IsPressed())
            {
                transXZInput.y = 0;
            }
            else if (Mathf.Abs(transXZInput.y) > Mathf.Abs(rotYPInput.x))
            {
                rotYPInput.x = 0;
            }
            else if (Mathf.Abs(rotYPInput.x) > Mathf.Abs(transXZInput.y))
            {
                transXZInput.y = 0;
            }
            else
            {
                transXZInput.y = 0;
                rotYPInput.x = 0;
            }
                
            // While middle is held, translation, scroll zoom and scaling are all skipped.
            if(!mouseButtonMiddleIA.action.IsPressed())
            {
                if(sprintModeKeyIA.action.IsPressed())
                {
                    // Sprint triples the translation velocity for this call.
                    steering.MapTranslationInput(transXZInput, 3, steering.transVel * 3, null);
                }
                else
                {                    
                    steering.MapTranslationInput(transXZInput, 3, null, null);
                }

                float mouseScrollInput = mouseScrollIA.action.ReadValue<float>();

                // Scroll is ignored while navigation is blocked or the cursor is over a UI
                // element.
                if (mouseScrollInput != 0 && !navigationBlockedFlag && !uiElementIntersectedFlag)
                {
                    lastScrollInputTime = Time.time;

                    // A pivot is computed only if none exists, so consecutive scroll steps keep
                    // zooming toward the same point.
                    if (pivotPoint == null) { CalcPivotPoint(mousePos); }

                    if (pivotPoint != null)
                    {
                        // Pivot offset expressed in camera space; its direction becomes the zoom
                        // direction and its length scales the speed.
                        Vector3 translationCam = Quaternion.Inverse(cameraGO.transform.rotation) * (pivotPoint.Value - cameraGO.transform.position);

                        float scrollTransVel = 5f;

                        //to make the scroll more natural, calculate an additional coupling factor to the distance of the pivot to the camera
                        float distFactor = translationCam.magnitude * (1f / transform.localScale.x);

                        // Worked example: pivot 10 units away with localScale.x 2 gives distFactor
                        // 5 and speed 25; 0.5 units away at scale 1 gives 0.5^1.5 ≈ 0.354 and
                        // speed ≈ 1.77.
                        if (distFactor > 1f)
                        {
                            scrollTransVel *= distFactor;
                        }
                        else
                        {
                            scrollTransVel *= Mathf.Pow(distFactor, 1.5f); //0.25..1
                        }

                        // The scroll value times the unit direction, so the scroll sign picks
                        // movement toward or away from the pivot.
                        steering.MapTranslationInput(translationCam.normalized * mouseScrollInput, 3, scrollTransVel);
                    }
                }
                else if (Time.time - lastScrollInputTime > 0.5f)
                {
                    if(Touch.activeTouches.Count == 0)
                    {
                        DeactivatePivotPoint();
                    }
                }

            }

            // Middle plus right with a pivot orbits around it and discards keyboard rotation.
            // Example: mouse delta (40, -10) clamps to (30, -10) and halves to pitch 5 and yaw 15,
            // then is passed negated.
            if (mouseButtonMiddleIA.action.IsPressed() && pivotPoint != null && mouseButtonRightIA.action.IsPressed())
            {
                rotYPInput = Vector3.zero;
                Vector2 deltaNorm = mouseDeltaIA.action.ReadValue<Vector2>();

                rotYPInput.x += Mathf.Clamp(-deltaNorm.y, -30f, 30f) * 0.5f;
                rotYPInput.y += Mathf.Clamp(deltaNorm.x, -30f, 30f) * 0.5f;
                            
                steering.MapRotationInput(-rotYPInput, Matrix4x4.Translate(pivotPoint.Value));
            }
            else if (!mouseButtonMiddleIA.action.IsPressed())
            {
                // Mouse-look runs while right is held, sprint is held, or translation magnitude
                // exceeds 0.05; the clamped, halved mouse delta is added to keyboard rotation
                // around the camera pose.
                if (mouseButtonRightIA.action.IsPressed() || sprintModeKeyIA.action.IsPressed() || transXZInput.magnitude > 0.05f)
                {
                    Cursor.visible = false;

                    Vector2 deltaNorm = mouseDeltaIA.action.ReadValue<Vector2>();

                    rotYPInput.x += Mathf.Clamp(-deltaNorm.y, -30f, 30f) * 0.5f;
                    rotYPInput.y += Mathf.Clamp(deltaNorm.x, -30f, 30f) * 0.5f;
                }

                steering.MapRotationInput(rotYPInput, cameraGO.transform.localToWorldMatrix);
            }

            // Scaling is applied around the camera pose, and not while middle is held.
            if (!mouseButtonMiddleIA.action.IsPressed())
            {
                float scaleInput = scaleIA.action.ReadValue<float>();
                Matrix4x4 scalePose = cameraGO.transform.localToWorldMatrix;
                steering.MapScaleInput(scaleInput, scalePose);
            }

        }

        /// <summary>
        /// This method maps the mouse and keyboard input to world grab navigation.
        /// </summary>
        private void MapWorldGrabInput()
        {
            if (worldGrab == null) { return; }

            // With the cursor over UI, any running grab is stopped every frame and no grab can
            // start.
            if (uiElementIntersectedFlag)
            {
                worldGrab.StopWorldGrab();
                return;
            }

            // Grabbing needs middle alone; middle with right is the pivot orbit handled in
            // MapSteeringInput.
            if (mouseButtonMiddleIA.action.IsPressed() && !mouseButtonLeftIA.action.IsPressed() && !mouseButtonRightIA.action.IsPressed())
            {
                Vector2 mousePos = mouseScreenSpacePosIA.action.ReadValue<Vector2>();
                
                // Current and previous cursor rays are turned into poses and brought into this
                // object's local space before they go to the grab.
                Matrix4x4 w2l = transform.localToWorldMatrix.inverse;
                
                Ray ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(mousePos);
                Matrix4x4 pointerMat = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
                pointerMat = w2l * pointerMat;

                ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(mousePosLF);
                Matrix4x4 pointerMatLF = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
                pointerMatLF = w2l * pointerMatLF;

                // The grab starts on the press frame and is updated in that same frame.
                if (mouseButtonMiddleIA.action.WasPressedThisFrame())
                {                    
                    worldGrab.StartSingleControllerWorldGrab(pointerMat, pointerMatLF);
                    // Blocks ground following right away, in addition to the block raised through
                    // the world grab active event.
                    if (groundfollowing != null) { groundfollowing.SetBlockedFlag(true); }
                }

                worldGrab.UpdateSingleControllerWorldGrab(pointerMat, pointerMatLF);               
            }

            // Release stops the grab even if another button was pressed meanwhile.
            if (mouseButtonMiddleIA.action.WasReleasedThisFrame())
            {             
                worldGrab.StopWorldGrab();
                if (groundfollowing != null) { groundfollowing.SetBlockedFlag(false); }
            }
        }

        /// <summary>
        /// This method maps the mouse and keyboard input to teleportation.
        /// </summary>
        private void MapTeleportInput()
        {
            if (teleport == null) { return; }

            // Aims the teleport ray through the current cursor position and refreshes the
            // intersection and target preview.
            void UpdateTeleportRay()
            {
                Vector2 mousePos = mouseScreenSpacePosIA.action.ReadValue<Vector2>();
                Ray ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(mousePos);
                Matrix4x4 pointerMat = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));

                teleport.UpdateTeleportRayAndCalcIntersection(pointerMat);
                teleport.UpdateCurrentTargetPoseVisualization();
            }

            // Over UI, releasing the teleport key or releasing left while holding it cancels to
            // OFF; nothing else is processed this frame.
            if (uiElementIntersectedFlag)
            {
                if (teleportKeyIA.action.WasReleasedThisFrame())
                {
                    teleport.SetTeleportState(Teleport.TeleportState.OFF);
                    return;
                }           
                if(teleportKeyIA.action.IsPressed() && mouseButtonLeftIA.action.WasReleasedThisFrame())
                {
                    teleport.SetTeleportState(Teleport.TeleportState.OFF);
                }

                return;
            }

            if (teleportKeyIA.action.WasPressedThisFrame())
            {                            
                teleportActivationTime = Time.time;
            }

            // Holding the key longer than 0.3 s while teleport is OFF starts aiming in
            // POSITION_DEF.
            if (teleportKeyIA.action.IsPressed() && (Time.time - teleportActivationTime) > 0.3f)
            {
                if(teleport.teleportState == Teleport.TeleportState.OFF)
                {
                    teleport.SetTeleportState(Teleport.TeleportState.POSITION_DEF);
                }
            }

            // Release while aiming cancels. A release within 0.3 s while OFF is an instant
            // teleport: one ray update, then TRANSITION on a hit or back to OFF. Example: press at
            // 10.0 s, release at 10.2 s is instant.
            if (teleportKeyIA.action.WasReleasedThisFrame())
            {
                if (teleport.teleportState == Teleport.TeleportState.POSITION_DEF || teleport.teleportState == Teleport.TeleportState.ROTATION_DEF)
                {
                    teleport.SetTeleportState(Teleport.TeleportState.OFF);
                }
                else if(teleport.teleportState == Teleport.TeleportState.OFF && (Time.time - teleportActivationTime) <= 0.3f)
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

            // A left click while aiming switches from choosing a position to choosing a rotation.
            if (teleportKeyIA.action.IsPressed() && mouseButtonLeftIA.action.WasPressedThisFrame() && teleport.teleportState == Teleport.TeleportState.POSITION_DEF)
            {
                teleport.SetTeleportState(Teleport.TeleportState.ROTATION_DEF);
            }

            // While the key is held in any defining state, the ray follows the cursor every frame.
            if(teleportKeyIA.action.IsPressed())
            {
                if(teleport.teleportState == Teleport.TeleportState.POSITION_DEF || teleport.teleportState == Teleport.TeleportState.ROTATION_DEF || teleport.teleportState == Teleport.TeleportState.INSTANT_DEF)
                {
                    UpdateTeleportRay();
                }
            }

            // Releasing left in ROTATION_DEF with the key still held commits the teleport.
            if (teleportKeyIA.action.IsPressed() && mouseButtonLeftIA.action.WasReleasedThisFrame() && teleport.teleportState == Teleport.TeleportState.ROTATION_DEF)
            {
                teleport.SetTeleportState(Teleport.TeleportState.TRANSITION);
            }
        }

        /// <summary>
        /// This method applies the far clip to the teleport target selection.
        /// </summary>
        public override void SetFarClip(float value)
        {
            // Writes to the same target selector whose ray length Init set from the far clip
            // plane.
            teleport.targetSelector.rayLength = value;
        }

        private void AddTouchFrame(float time, TouchContactBuffer history, Touch? touch = null)
        {
            // Records the current UI-hit flag with each frame; CalcTouchInteractionState later
            // reads it from the last activation frame.
            history.AddTouchContactFrame(time, touch, uiElementIntersectedFlag);
        }

        /// <summary>
        /// This method updates the multi-touch input history.
        /// </summary>
        private void UpdateTouchStateBuffer()
        {
            // Slot i receives activeTouches[i], and each slot without a matching touch gets an
            // empty frame at the same timestamp.
            float currTime = Time.time;

            if (Touch.activeTouches.Count > 0)
                AddTouchFrame(currTime, touchContact0Buffer, Touch.activeTouches[0]);
            else
                AddTouchFrame(currTime, touchContact0Buffer);

            if (Touch.activeTouches.Count > 1)
                AddTouchFrame(currTime, touchContact1Buffer, Touch.activeTouches[1]);
            else
                AddTouchFrame(currTime, touchContact1Buffer);

            if (Touch.activeTouches.Count > 2)
                AddTouchFrame(currTime, touchContact2Buffer, Touch.activeTouches[2]);
            else
                AddTouchFrame(currTime, touchContact2Buffer);
        }

        /// <summary>
        /// This method analyzes the touch state history to determine the current navigation mode.
        /// </summary>
        private void CalcTouchInteractionState()
        {
            // With no touches, INACTIVE turns navigation off. DOUBLETAP_RELEASED starts a teleport
            // unless the last activation frame recorded a UI hit; other states keep the current
            // mode.
            if (Touch.activeTouches.Count == 0)
            {
                if (touchContact0Buffer.state == TouchContactBuffer.State.INACTIVE)
                {
                    SetNavMode(NavMode.OFF);
                }
                else if (touchContact0Buffer.state == TouchContactBuffer.State.DOUBLETAP_RELEASED)
                {                    
                    TouchContactBuffer.TouchContactFrame? lastActivationBuffer = touchContact0Buffer.GetLastActivationFrame();
                    
                    // the very first activation should trigger teleportation...
                    if (lastActivationBuffer == null)
                    {
                        SetNavMode(NavMode.DOUBLETAP_RELEASED);
                        return;
                    }

                    // ...then we care about UI elements
                    if (lastActivationBuffer != null)
                    {
                        if (lastActivationBuffer.Value.uiElementIntersectedFlag == false)
                        {
                            SetNavMode(NavMode.DOUBLETAP_RELEASED);
                            return;
                        }
                    }                
                }
            }
            else if (Touch.activeTouches.Count == 1)
            {
                // With one touch, a held contact starts a single-touch grab only from OFF on its
                // Began phase. From any two-finger mode it falls back to single touch when one
                // finger lifts.
                if (touchContact0Buffer.state == TouchContactBuffer.State.HOLD)
                {                  
                    Touch touch = touchContact0Buffer.touch.Value;
                    
                    if (navMode == NavMode.OFF)
                    {
                        if (touch.phase == TouchPhase.Began)
                        {
                            SetNavMode(NavMode.SINGLE_TOUCH);
                            return;
                        }
                    }
                    else if (navMode == NavMode.TWO_TOUCH_SYNC_PARALLEL || navMode == NavMode.TWO_TOUCH_SYNC_DIAMETRAL || navMode == NavMode.TWO_TOUCH_ASYNC)
                    {
                        SetNavMode(NavMode.SINGLE_TOUCH);
                        return;
                    }
                }
                else if (touchContact0Buffer.state == TouchContactBuffer.State.DOUBLETAP_HOLD)
                {
                    SetNavMode(NavMode.DOUBLETAP_HOLD);
                }
            }
            else if (Touch.activeTouches.Count == 2)
            {
                // Both fingers must be held. Starts within 0.15 s count as synchronous, and both
                // 0.15 s average deltas must reach 0.75, or the mode stays as it is this frame. An
                // angle of at least 90° is a pinch, e.g. (1,0) and (-1,0) at 180°; (1,0) and
                // (1,0.2) at about 11° is parallel.
                if (touchContact0Buffer.state == TouchContactBuffer.State.HOLD && touchContact1Buffer.state == TouchContactBuffer.State.HOLD)
                {                   
                    float touchDelay = Mathf.Abs((float)(touchContact0Buffer.touch.Value.startTime - touchContact1Buffer.touch.Value.startTime));

                    if (touchDelay <= 0.15f)
                    {
                        Vector2 touch0Delta = touchContact0Buffer.GetAverageDelta(0.15f);
                        Vector2 touch1Delta = touchContact1Buffer.GetAverageDelta(0.15f);

                        float deltaThreshold = 0.75f; //depends on DPI

                        if (touch0Delta.magnitude >= deltaThreshold && touch1Delta.magnitude >= deltaThreshold)
                        {
                            if (Vector2.Angle(touch0Delta, touch1Delta) >= 90)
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
                        // Fingers that started more than 0.15 s apart are treated as an anchor
                        // plus a rotating finger.
                        SetNavMode(NavMode.TWO_TOUCH_ASYNC);
                    }
                }
            }
            else if (Touch.activeTouches.Count > 2)
            {
                // Three or more touches turn touch navigation off.
                SetNavMode(NavMode.OFF);
            }
        }      

        private void SetNavMode(NavMode navMode)
        {
            // Setting the current mode again does nothing, so navModeChangedFlag marks only real
            // changes.
            if(this.navMode == navMode) { return; }

            // Leaving OFF is refused while UI is hit, an input field is selected or navigation is
            // blocked; changes between active modes or back to OFF are never refused here.
            if(this.navMode == NavMode.OFF)
            {
                if(uiElementIntersectedFlag || inputFieldSelectedFlag || navigationBlockedFlag)
                {
                    return;
                }
            }

            navModeChangedFlag = true;

            // Every change stops the grab and clears the pivot, so each new mode places its own
            // pivot on its first frame.
            worldGrab.StopWorldGrab();
            DeactivatePivotPoint();

            this.navMode = navMode;

            Debug.Log("New Nav Mode: " + this.navMode);

            // Entering single touch starts the grab right away from touch 0, so
            // MapWorldGrabInputFromTouch only needs to update it.
            if (this.navMode == NavMode.SINGLE_TOUCH)
            {
                GetTouchPointLocalMatrices(0, out Matrix4x4 pointerMat, out Matrix4x4 pointerMatLF);                
                worldGrab.StartSingleControllerWorldGrab(pointerMat, pointerMatLF);                
            }
        }

        private void MapSingleFingerZooming()
        {
            if (steering == null || steeringSupportFlag == false) { return; }

            Touch touch0 = touchContact0Buffer.touch.Value;
            
            // The pivot is placed under the finger only on the first frame of the mode.
            if(pivotPoint == null && navModeChangedFlag)
            {
                CalcPivotPoint(touch0.screenPosition);
            }

            // Dragging down gives positive input; clamping to ±30 and dividing maps it to -1..1.
            // Example: delta.y -15 gives 0.5.
            float zoomDel = -touch0.delta.y;
            zoomDel = Mathf.Clamp(zoomDel, -30, 30) / 30f;

            MapZoomInput(zoomDel);
        }

        private void MapTwoFingerZooming()
        {
            if (steering == null || steeringSupportFlag == false) { return; }
            
            Touch touch0 = touchContact0Buffer.touch.Value;
            Touch touch1 = touchContact1Buffer.touch.Value;

            Vector2 fingerPos0 = touch0.screenPosition;
            Vector2 fingerPos1 = touch1.screenPosition;
            Vector2 delta0 = touch0.delta;
            Vector2 delta1 = touch1.delta;

            // Last-frame positions are recovered by subtracting each finger's delta.
            Vector2 startFingerPos0 = fingerPos0 - delta0;
            Vector2 startFingerPos1 = fingerPos1 - delta1;
            
            float distance = (fingerPos0 - fingerPos1).magnitude;
            float lastDistances = (startFingerPos0 - startFingerPos1).magnitude;

            if (pivotPoint == null && navModeChangedFlag)
            {              
                CalcPivotPoint(Vector2.Lerp(fingerPos0, fingerPos1, 0.5f));
            }

            // Positive when the fingers spread. Example: 200 px apart now and 190 px last frame
            // gives 10, then 0.333.
            float zoomDel = distance - lastDistances;
            zoomDel = Mathf.Clamp(zoomDel, -30, 30) / 30f;

            MapZoomInput(zoomDel);
        }

        /// <summary>
        /// This method maps the single finger zoom input to navigation input.
        /// </summary>
        /// <param name="input"></param>
        private void MapZoomInput(float input)
        {
            // Without a pivot the camera moves along its forward axis; with one, it uses the same
            // distance-scaled speed as scroll zoom in MapSteeringInput.
            if (pivotPoint == null)
            {
                steering.MapTranslationInput(Vector3.forward * input, 3);
            }
            else
            {
                Vector3 translationCam = Quaternion.Inverse(cameraGO.transform.rotation) * (pivotPoint.Value - cameraGO.transform.position);

                float zoomTransVel = 5f;

                //to make the scroll more natural, calculate an additional coupling factor to the distance of the pivot to the camera
                float distFactor = translationCam.magnitude * (1f / transform.localScale.x);

                if (distFactor > 1f)
                {
                    zoomTransVel *= distFactor;
                }
                else
                {
                    zoomTransVel *= Mathf.Pow(distFactor, 1.5f); //0.25..1
                }

                steering.MapTranslationInput(translationCam.normalized * input, 3, zoomTransVel);
            }            
        }

        /// <summary>
        /// This method maps the two-finger input for Ego-centric rotation.
        /// </summary>
        private void MapTwoFingerEgocentricRotation()
        {
            if (steering == null || !steeringSupportFlag) { return; }

            Touch touch0 = touchContact0Buffer.touch.Value;
            Touch touch1 = touchContact1Buffer.touch.Value;

            Vector3 rotYPInput = Vector3.zero;

            // Both fingers' clamped deltas are summed with factor 0.2, so two fingers moving 30 px
            // each give up to 12 on an axis.
            rotYPInput.x += Mathf.Clamp(-touch0.delta.y, -30f, 30f) * 0.2f;
            rotYPInput.y += Mathf.Clamp(touch0.delta.x, -30f, 30f) * 0.2f;

            rotYPInput.x += Mathf.Clamp(-touch1.delta.y, -30f, 30f) * 0.2f;
            rotYPInput.y += Mathf.Clamp(touch1.delta.x, -30f, 30f) * 0.2f;                                              

            steering.MapRotationInput(rotYPInput, cameraGO.transform.localToWorldMatrix);
        }

        /// <summary>
        /// This method maps the two-finger input for exo-centric rotation.
        /// </summary>
        private void MapTwoFingerExocentricRotation()
        {
            if (steering == null || !steeringSupportFlag) { return; }

            Touch touch0 = touchContact0Buffer.touch.Value;
            Touch touch1 = touchContact1Buffer.touch.Value;
                        
            Touch? orbitTouch = null;
            Vector3 rotYPInput = Vector3.zero;

            // The finger that touched first is the anchor and sets the pivot on the first frame;
            // only the other finger's delta, clamped and scaled by 0.3, rotates.
            if (touch0.startTime < touch1.startTime)
            {                               
                orbitTouch = touch0;

                rotYPInput.x += Mathf.Clamp(-touch1.delta.y, -30f, 30f) * 0.3f;
                rotYPInput.y += Mathf.Clamp(touch1.delta.x, -30f, 30f) * 0.3f;

                if (pivotPoint == null && navModeChangedFlag)
                {
                    CalcPivotPoint(touch0.screenPosition);
                }
            }
            else
            {                                 
                orbitTouch = touch1;

                rotYPInput.x += Mathf.Clamp(-touch0.delta.y, -30f, 30f) * 0.3f;
                rotYPInput.y += Mathf.Clamp(touch0.delta.x, -30f, 30f) * 0.3f;

                if (pivotPoint == null && navModeChangedFlag)
                {
                    CalcPivotPoint(touch1.screenPosition);
                }
            }
            
            // Without a pivot, rotation happens around the camera ray origin under the anchor
            // finger; orbitTouch is always set above, so one branch always runs.
            if(pivotPoint != null)
            {  
                steering.MapRotationInput(rotYPInput, Matrix4x4.Translate(pivotPoint.Value));
            }            
            else if(orbitTouch != null)
            {
                Ray ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(orbitTouch.Value.screenPosition);
                steering.MapRotationInput(rotYPInput, Matrix4x4.Translate(ray.origin));
            } 
            
        }

        #region WorldGrabFromTouch
        /// <summary>
        /// This method maps the single-finger input to world grab navigation.
        /// </summary>
        private void MapWorldGrabInputFromTouch()
        {
            if (worldGrab == null || worldgrabSupportFlag == false) { return; }
            
            // Reads activeTouches[0] directly rather than the buffer; the grab itself was started
            // in SetNavMode.
            GetTouchPointLocalMatrices(0, out Matrix4x4 pointerMat, out Matrix4x4 pointerMatLF);
            worldGrab.UpdateSingleControllerWorldGrab(pointerMat, pointerMatLF);
            
            Touch touch = Touch.activeTouches[0];

            // A lifted finger stops the grab, while the mode changes later through classification.
            if (touch.ended)
            {                
                worldGrab.StopWorldGrab();
            }            
        }

        /// <summary>
        /// This method calculates the local space matrices of the touch point on the camera near clip plane.
        /// </summary>
        /// <param name="touchID"></param>
        /// <param name="pointerMat"></param>
        /// <param name="pointerMatLF"></param>
        private void GetTouchPointLocalMatrices(int touchID, out Matrix4x4 pointerMat, out Matrix4x4 pointerMatLF)
        {
            Touch touch = Touch.activeTouches[touchID];

            Vector2 pos = touch.screenPosition;
            // The previous screen position comes from the delta; both ray poses go into this
            // object's local space like the mouse grab poses.
            Vector2 lastPos = pos - touch.delta;

            Matrix4x4 worldToLocal = transform.worldToLocalMatrix;

            Ray ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(pos);
            pointerMat = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
            pointerMat = worldToLocal * pointerMat;

            ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(lastPos);
            pointerMatLF = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
            pointerMatLF = worldToLocal * pointerMatLF;
        }
        #endregion

        #region TeleportationFromTouch
        /// <summary>
        /// This method records the current teleportation direction and maps input to navigation.
        /// </summary>
        private void MapTeleportInputFromTouch()
        {
            if (!teleportSupportFlag || teleport == null) { return; }

            // Acts only while teleport is OFF, so one double-tap release triggers a single instant
            // teleport attempt.
            if (teleport.teleportState == Teleport.TeleportState.OFF)
            {
                void UpdateTeleportRay()
                {
                    // The ray is aimed with the value of the mouse screen-position action.
                    Vector2 mousePos = mouseScreenSpacePosIA.action.ReadValue<Vector2>();
                    Ray ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(mousePos);
                    Matrix4x4 pointerMat = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));

                    teleport.UpdateTeleportRayAndCalcIntersection(pointerMat);
                    teleport.UpdateCurrentTargetPoseVisualization();
                }

                // Same instant sequence as a quick key tap: define, aim once, then TRANSITION on a
                // hit or back to OFF.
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
        #endregion

        #region EventListener

        private void OnTransitionEvent(bool flag)
        {
            // Set by the platform's transition events and combined with the grab flag.
            transitionActiveFlag = flag;

            AggregateGroundfollowingBlockedState();
        }

        private void OnWorldGrabActiveEvent(bool flag)
        {
            // Set by the world grab active event registered in Init.
            worldGrabActiveFlag = flag;

            AggregateGroundfollowingBlockedState();
        }

        private void AggregateGroundfollowingBlockedState()
        {
            // Ground following stays blocked while either a grab or a transition is active, and is
            // released only when both flags are false.
            if(worldGrabActiveFlag || transitionActiveFlag)
            {
                if(groundfollowing != null)
                {
                    groundfollowing.SetBlockedFlag(true);
                }
            }
            else
            {
                if (groundfollowing != null)
                {
                    groundfollowing.SetBlockedFlag(false);
                }
            }
        }
        #endregion


    }
}
