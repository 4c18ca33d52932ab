/*
 * Maps keyboard and mouse input each frame onto three navigation techniques. Steering covers
 * translation, rotation, scaling and scroll zoom toward a pivot. World grab uses the middle mouse
 * button, and teleport uses a key that tells a short tap from a hold. Init must run before Update,
 * because it creates or wires the Steering, Teleport and WorldGrab components that the mapping
 * methods call. The pivot point is shared state: a middle click or a scroll sets it, and both
 * zooming and pivot rotation use it.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxsaRa.Navigation 
{
    /// <summary>
    /// Navigation by Keyboard and Mouse.
    /// </summary>
    public class NavigationKeyboardAndMouse : NavigationBaseClass
    {
        #region PRIVATE_MEMBERS
        [SerializeField] Steering steering;
        [SerializeField] Teleport teleport;
        [SerializeField] WorldGrab worldGrab;
        /// <summary>
        /// Mouse screen position from the previous frame, written at the end of Update.
        /// </summary>
        private Vector2 mousePosLF = Vector2.zero;
        /// <summary>
        /// Time of the last teleport key press, used to tell a tap of at most 0.3 s from a hold.
        /// </summary>
        private float   teleportActivationTime = 0;
        /// <summary>
        /// World-space point that scroll zoom and pivot rotation work around; null while no pivot
        /// is active.
        /// </summary>
        private Vector3? pivotPoint = null;
        /// <summary>
        /// Time of the last accepted scroll input, which keeps a scroll-made pivot alive for 0.5 s.
        /// </summary>
        private float lastScrollInputTime = 0;
        #endregion


        #region PUBLIC_MEMBERS
        #endregion


        #region UNITY_INSPECTOR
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
        #endregion


        #region PUBLIC_METHODS
        public override void Init()
        {
           // A component assigned in the inspector keeps its own settings, and only one created
           // here gets these defaults. The camera and raycast wiring below applies in both cases.
           if (this.steering == null)
           {
               this.steering = gameObject.AddComponent<Steering>();
               this.steering.navigationPlatform = this.navigationPlatform;
               this.steering.rayLength = 1000.0f;
               this.steering.SetRotationMode(Steering.RotMode.YAW_PITCH);
           }

           this.steering.mainCamera = this.cameraGO;
           this.steering.cameraRaycast = NavigationInitializer.instance.cameraRaycast;

           // Stored preferences override the steering velocities, whether the steering component
           // was created here or assigned.
           if(PlayerPrefs.HasKey("TranslationVelocity"))
           {
                this.steering.transVel = PlayerPrefs.GetFloat("TranslationVelocity");
           }
           if (PlayerPrefs.HasKey("RotationVelocity"))
           {
                this.steering.rotVel = PlayerPrefs.GetFloat("RotationVelocity");
           }

           if (this.teleport == null)
           {
               this.teleport = gameObject.AddComponent<Teleport>();
               this.teleport.navigationPlatform = this.navigationPlatform;
               this.teleport.intersectionMode = Teleport.IntersectionMode.LINE;
               this.teleport.transitionType = NavigationPlatform.TransitionType.INTERPOLATION;
               this.teleport.keepUserScale = false;
           }

           this.teleport.mainCamera = this.cameraGO;
           this.teleport.targetSelector = this.targetSelector;
           // The teleport ray starts as long as the camera's far clip distance, and SetFarClip
           // changes it later.
           this.teleport.targetSelector.rayLength = this.cameraGO.GetComponent<Camera>().farClipPlane;

           if (this.worldGrab == null)
           {
               this.worldGrab = gameObject.AddComponent<WorldGrab>();
               this.worldGrab.grabMode = WorldGrab.GrabMode.RAY;
               this.worldGrab.rayLength = 1000.0f;
               this.worldGrab.useFallbackIntersectionClosestPixelInCameraSpace = true;
           }

           this.worldGrab.mainCameraGO                      = this.cameraGO;
           this.worldGrab.cameraRaycast                     = NavigationInitializer.instance.cameraRaycast;
           this.worldGrab.depthSamplingCameraRaycast        = NavigationInitializer.instance.depthSamplingCameraRaycast;
        }

        /// <summary>
        /// Requires Init to have run, since it writes through the teleport component's target
        /// selector.
        /// </summary>
        public override void SetFarClip(float value)
        {
            this.teleport.targetSelector.rayLength = value;
        }
        #endregion


        #region UNITY_MONO_BEHAVIOUR
        private void Update()
        {
            // The reference pose is stored every frame, even while the input field flag blocks
            // mapping.
            StoreCurrentNavigationPoseAsReference();

            // While the input field flag is set, no navigation keys or mouse input are mapped.
            // Manual input is still checked afterwards.
            if (!this.inputFieldSelectedFlag)
            {
                UpdateNavigationReset();
                UpdateHorizonAlignment();

                if (this.steeringSupportFlag)
                {
                    MapSteeringInput();
                }

                if (this.worldgrabSupportFlag)
                {
                    MapWorldGrabInput();
                }

                if (this.teleportSupportFlag)
                {
                    MapTeleportInput();
                }
            }
            
            CheckForManualNavigationInput();

            // Read last, so the next frame's world grab gets this frame's position as its previous
            // one.
            this.mousePosLF = this.mouseScreenSpacePosIA.action.ReadValue<Vector2>();
        }
        #endregion


        #region PRIVATE_METHODS
        private void UpdateNavigationReset()
        {
            if(this.navigationResetKeyIA.action.WasPressedThisFrame())
            {
                this.navigationPlatform.TriggerNavigationReset();
            }
        }

        private void UpdateHorizonAlignment()
        {
            if (this.steering == null)
            {
                return;
            }

            if (this.horizonAlignmentKeyIA.action.WasPressedThisFrame())
            {
                this.steering.TriggerHorizontalAlignment(NavigationPlatform.TransitionType.INTERPOLATION);
            }
        }

        private void CalcPivotPoint(Vector2 mousePos)
        {
            // The mouse ray becomes a pose matrix whose forward axis is the ray direction, which
            // is the form passed to Steering.
            Ray    ray     = this.cameraGO.GetComponent<Camera>().ScreenPointToRay(mousePos);
            Matrix4x4 trans = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));

            // Steering may find no pivot for this ray; the field then stays null and the pivot
            // display is not switched on.
            this.pivotPoint = this.steering.CalcPivotPoint(trans);

            if (this.pivotPoint != null)
            {
                this.steering.EnablePivotPoint(true);
                this.steering.SetPivotPointTransform(this.pivotPoint, null, null);
            }
        }

        private void DeactivatePivotPoint()
        {
            // The guard skips disabling the pivot display when no pivot is set.
            if(this.pivotPoint != null)
            {
                this.pivotPoint = null;
                this.steering.EnablePivotPoint(false);
            }
        }

        private void MapSteeringInput()
        {
            if (this.steering == null)
            {
                return;
            }

            // The cursor is shown at the start of each frame and hidden further down only while
            // mouse look is active.
            Cursor.visible = true;

            //Toggle rotation mode
            if(this.rotationModeKeyIA.action.WasPressedThisFrame())
            {
                // Only YAW and YAW_PITCH toggle into each other; any other rotation mode is left
                // unchanged.
                if(this.steering.rotMode == Steering.RotMode.YAW)
                {
                    this.steering.SetRotationMode(Steering.RotMode.YAW_PITCH);
                }
                else if(this.steering.rotMode == Steering.RotMode.YAW_PITCH)
                {
                    this.steering.SetRotationMode(Steering.RotMode.YAW);
                }
            }

            Vector2 mousePos = this.mouseScreenSpacePosIA.action.ReadValue<Vector2>();

            // A middle press picks a pivot under the mouse, and the release clears it, whichever
            // path set it.
            if (this.mouseButtonMiddleIA.action.WasPressedThisFrame())
            {
                CalcPivotPoint(mousePos);
            }

            if (this.mouseButtonMiddleIA.action.WasReleasedThisFrame())
            {
                DeactivatePivotPoint();
            }

            Vector3 transDir = this.translate3DIA.action.ReadValue<Vector3>();
            Vector3 rotDir   = this.rotate3DIA.action.ReadValue<Vector3>();

            // Alternative mode drops the vertical translation. Otherwise the stronger of
            // translation y and pitch wins, and if neither is stronger both are dropped.
            if (this.alternativeModeIA.action.IsPressed())
            {
                transDir.y = 0;
            }
            else
            {
                // For example, transDir.y 0.4 against rotDir.x -0.6 keeps only the pitch, since
                // 0.4 < 0.6.
                if (Mathf.Abs(transDir.y) > Mathf.Abs(rotDir.x))
                {
                    rotDir.x = 0.0f;
                }
                else if (Mathf.Abs(rotDir.x) > Mathf.Abs(transDir.y))
                {
                    transDir.y = 0.0f;
                }
                else
                {
                    transDir.y = 0.0f;
                    rotDir.x   = 0.0f;
                }
            }


            //Translation in viewing direction.
            if (!this.mouseButtonMiddleIA.action.IsPressed())
            {
                // Sprint passes three times the configured translation velocity; otherwise null is
                // passed in its place.
                if (this.sprintModeKeyIA.action.IsPressed())
                {
                    this.steering.MapTranslationInput(transDir, 3.0f, this.steering.transVel * 3.0f);
                }
                else
                {
                    this.steering.MapTranslationInput(transDir, 3.0f, null);
                }
                

                float scroll = this.mouseScrollIA.action.ReadValue<float>();

                // Scroll zoom runs only when navigation is not blocked and the cursor is not over
                // a UI element.
                if(scroll != 0 && 
                   !this.navigationBlockedFlag &&
                   !this.uiElementIntersectedFlag)
                {
                    this.lastScrollInputTime = Time.time;

                    // A pivot from a middle click or an earlier scroll is reused; otherwise one is
                    // picked under the mouse.
                    if (this.pivotPoint == null)
                    {
                        CalcPivotPoint(mousePos);
                    }

                    if(this.pivotPoint != null)
                    {
                        // Vector from the camera to the pivot, rotated into the camera's local
                        // axes, so the zoom moves toward the pivot.
                        Vector3 localScrollDir = Quaternion.Inverse(this.cameraGO.transform.rotation) * (this.pivotPoint.Value - this.cameraGO.transform.position);
                      
                        // Zoom speed grows linearly with distance above 1 and with the 1.5 power
                        // below it, which slows the approach near the pivot. Distance 4 gives 5 ×
                        // 4 = 20, and distance 0.25 gives 5 × 0.125 = 0.625.
                        float distFactor = 5;
                        float camToPivotDist = localScrollDir.magnitude * (1.0f / this.transform.localScale.x);

                        if (camToPivotDist > 1.0f)
                        {
                            distFactor *= camToPivotDist;
                        }
                        else
                        {
                            distFactor *= Mathf.Pow(camToPivotDist, 1.5f);
                        }
                        
                        this.steering.MapTranslationInput(localScrollDir.normalized * scroll, 3.0f, distFactor, null);
                    }
                }
                else
                {
                    // Once 0.5 s pass without accepted scroll input, the pivot is cleared. This
                    // branch only runs with the middle button up.
                    if(Time.time - this.lastScrollInputTime > 0.5f)
                    {
                        DeactivatePivotPoint();
                    }
                }
            }


            //POV rotation and pivot based rotation.
            if (this.mouseButtonMiddleIA.action.IsPressed() && this.pivotPoint != null && this.mouseButtonRightIA.action.IsPressed())
            {
                // Keyboard rotation is discarded here, so the mouse delta alone drives the orbit.
                rotDir = Vector3.zero;

                Vector2 _mouseDelta = this.mouseDeltaIA.action.ReadValue<Vector2>();

                // Each delta axis is clamped to ±30 and halved, giving at most 15 per axis per
                // frame. Vertical mouse movement maps to pitch and horizontal to yaw.
                rotDir.x += Mathf.Clamp(-_mouseDelta.y, -30, 30) * 0.5f;
                rotDir.y += Mathf.Clamp( _mouseDelta.x, -30, 30) * 0.5f;

                // The negated input rotates about the pivot position rather than the camera.
                this.steering.MapRotationInput(-rotDir, Matrix4x4.Translate(this.pivotPoint.Value));
            }
            else
            {
                if (!this.mouseButtonMiddleIA.action.IsPressed())
                {
                    // Mouse look is added while the right button or sprint key is held or the
                    // translation input exceeds 0.05, so keyboard movement also steers with the
                    // mouse.
                    if (this.mouseButtonRightIA.action.IsPressed() ||
                        this.sprintModeKeyIA.action.IsPressed() ||
                        transDir.magnitude > 0.05f)
                    {
                        Cursor.visible = false;

                        Vector2 _mouseDelta = this.mouseDeltaIA.action.ReadValue<Vector2>();

                        rotDir.x += Mathf.Clamp(-_mouseDelta.y, -30, 30) * 0.5f;
                        rotDir.y += Mathf.Clamp(_mouseDelta.x, -30, 30) * 0.5f;
                    }

                    // Called every frame while the middle button is up, even with zero input, and
                    // rotates about the camera's own pose.
                    this.steering.MapRotationInput(rotDir, this.cameraGO.transform.localToWorldMatrix);
                }
            }

            //Scaling.
            if (!this.mouseButtonMiddleIA.action.IsPressed())
            {
                float scale = this.scaleIA.action.ReadValue<float>();
                Matrix4x4 localViewingTrans = this.cameraGO.transform.localToWorldMatrix;

                this.steering.MapScaleInput(scale, localViewingTrans);
            }
        }


        private void MapWorldGrabInput()
        {
            if (this.worldGrab == null)
            {
                return;
            }


            // Hovering a UI element ends any grab at once and keeps new grabs from starting.
            if (this.uiElementIntersectedFlag)
            {
                this.worldGrab.StopWorldGrab();

                return;
            }

            // The grab updates only with the middle button alone. Adding left or right pauses
            // updates without stopping the grab.
            if (this.mouseButtonMiddleIA.action.IsPressed() && 
                !this.mouseButtonLeftIA.action.IsPressed() && 
                !this.mouseButtonRightIA.action.IsPressed())
            {
                //Calculate grab ray.
                Vector2 mousePos = this.mouseScreenSpacePosIA.action.ReadValue<Vector2>();
                // Both ray poses are expressed relative to this object's transform before being
                // handed to the grab.
                Matrix4x4 invTrans = this.transform.localToWorldMatrix.inverse;

                Ray ray = this.cameraGO.GetComponent<Camera>().ScreenPointToRay(mousePos);
                Matrix4x4 controllerOrigin = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
                controllerOrigin = invTrans * controllerOrigin;

                // The previous frame's mouse position gives the second pose, so the pair describes
                // how the ray moved this frame.
                ray = this.cameraGO.GetComponent<Camera>().ScreenPointToRay(this.mousePosLF);
                Matrix4x4 lastControllerOrigin = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
                lastControllerOrigin = invTrans * lastControllerOrigin;

                // On the press frame the grab starts and is then updated in the same frame.
                if (this.mouseButtonMiddleIA.action.WasPressedThisFrame()) 
                {
                    this.worldGrab.StartSingleControllerWorldGrab(controllerOrigin, lastControllerOrigin);
                }

                //Perform world grab across frames.
                this.worldGrab.UpdateSingleControllerWorldGrab(controllerOrigin, lastControllerOrigin);
            }

            if (this.mouseButtonMiddleIA.action.WasReleasedThisFrame())
            {
                this.worldGrab.StopWorldGrab();
            }
        }


        private void MapTeleportInput()
        {
            // Casts the teleport ray from the current mouse position and refreshes the target
            // preview.
            void UpdateTeleportRay()
            {
                Vector2 mousePos = this.mouseScreenSpacePosIA.action.ReadValue<Vector2>();

                Ray ray = this.cameraGO.GetComponent<Camera>().ScreenPointToRay(mousePos);
                Matrix4x4 trans = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));

                this.teleport.UpdateTeleportRayAndCalcIntersection(trans);
                this.teleport.UpdateCurrentTargetPoseVisualization();
            }



            if (this.teleport == null)
            {
                return;
            }


            // Over UI, teleport can only be cancelled: releasing the key, or releasing the left
            // button while the key is held, turns it off. No other state changes occur.
            if (this.uiElementIntersectedFlag)
            {
                if (this.teleportKeyIA.action.WasReleasedThisFrame())
                {
                    this.teleport.SetTeleportState(Teleport.TeleportState.OFF);
                }
                else
                {
                    if (this.teleportKeyIA.action.IsPressed() &&
                        this.mouseButtonLeftIA.action.WasReleasedThisFrame())
                    {
                        this.teleport.SetTeleportState(Teleport.TeleportState.OFF);
                    }
                }

                return;
            }


            // A press at t = 10.0 released at 10.2 is a tap and teleports at once. Still holding
            // after 10.3 opens position definition.
            if (this.teleportKeyIA.action.WasPressedThisFrame())
            {
                this.teleportActivationTime = Time.time;
            }

            if(this.teleportKeyIA.action.IsPressed() &&
               Time.time - this.teleportActivationTime > 0.3f &&
               this.teleport.teleportState == Teleport.TeleportState.OFF)
            {
                this.teleport.SetTeleportState(Teleport.TeleportState.POSITION_DEF);
            }

            if(this.teleportKeyIA.action.WasReleasedThisFrame())
            {
                // Releasing the key during position or rotation definition cancels without
                // teleporting.
                if(this.teleport.teleportState == Teleport.TeleportState.POSITION_DEF ||
                   this.teleport.teleportState == Teleport.TeleportState.ROTATION_DEF)
                {
                    this.teleport.SetTeleportState(Teleport.TeleportState.OFF);
                }
                else if(this.teleport.teleportState == Teleport.TeleportState.OFF &&
                        Time.time - this.teleportActivationTime <= 0.3f)
                {
                    // A tap casts one ray and starts the transition only if it hit something.
                    this.teleport.SetTeleportState(Teleport.TeleportState.INSTANT_DEF);
                    UpdateTeleportRay();

                    if(this.teleport.hitFlag)
                    {
                        this.teleport.SetTeleportState(Teleport.TeleportState.TRANSITION);
                    }
                    else 
                    {
                        this.teleport.SetTeleportState(Teleport.TeleportState.OFF);
                    }
                }
            }


            // While the key is held, a left press fixes the position and switches to choosing
            // rotation. The left release below then starts the transition.
            if(this.teleportKeyIA.action.IsPressed() &&
               this.mouseButtonLeftIA.action.WasPressedThisFrame())
            {
                if (this.teleport.teleportState == Teleport.TeleportState.POSITION_DEF)
                {
                    this.teleport.SetTeleportState(Teleport.TeleportState.ROTATION_DEF);
                }
            }

            // The ray follows the mouse every frame while the key is held in any definition state.
            if(this.teleportKeyIA.action.IsPressed())
            {
                if (this.teleport.teleportState == Teleport.TeleportState.POSITION_DEF ||
                    this.teleport.teleportState == Teleport.TeleportState.ROTATION_DEF ||
                    this.teleport.teleportState == Teleport.TeleportState.INSTANT_DEF)
                {
                    UpdateTeleportRay();
                }
            }

            if (this.teleportKeyIA.action.IsPressed() &&
                this.mouseButtonLeftIA.action.WasReleasedThisFrame())
            {
                if (this.teleport.teleportState == Teleport.TeleportState.ROTATION_DEF)
                {
                    this.teleport.SetTeleportState(Teleport.TeleportState.TRANSITION);
                }
            }
        }
        #endregion
    }
}
