/*
 * Maps desktop mouse and keyboard input onto three helper components: steering for flying,
 * rotating and scaling, teleport, and world grab. Init creates any helper not assigned in the
 * inspector and gives it defaults, then links camera and raycasters to every helper. Each frame
 * Update stores the current pose, runs reset, horizon alignment, steering and world grab unless an
 * input field is selected, then records the mouse position for the next frame's grab rays. An
 * optional pivot point, picked by a ray under the cursor, is shared by orbiting, scroll zooming
 * and scaling.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxsaRa.Navigation
{
    public class NavigationPluraView : NavigationBaseClass
    {
        [SerializeField] private Steering steering = null;
        [SerializeField] private Teleport teleport = null;
        [SerializeField] private WorldGrab worldGrab = null;

        private float teleportActivationTime = 0f;

        /// <summary>
        /// Null means no pivot is active. CalcPivotPoint sets it and DeactivatePivotPoint clears
        /// it, and steering's pivot display is toggled alongside.
        /// </summary>
        private Vector3? pivotPoint = null;
        /// <summary>
        /// Time of the last non-zero scroll, used to keep a scroll-created pivot alive for 0.5 s
        /// between scroll ticks.
        /// </summary>
        private float lastScrollInputTime = 0f;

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



        /// <summary>
        /// Defaults apply only to helpers created here. Camera and raycaster links are reassigned
        /// every call, so inspector-assigned helpers get them too.
        /// </summary>
        public override void Init()
        {
            if (steering == null)
            {
                steering = gameObject.AddComponent<Steering>();
                steering.navigationPlatform = navigationPlatform;
                steering.rayLength = 1000f;
                steering.SetRotationMode(Steering.RotMode.YAW_PITCH);
            }
            steering.mainCamera = cameraGO;
            steering.cameraRaycast = NavigationInitializer.instance.cameraRaycast;

            if (teleport == null)
            {
                teleport = gameObject.AddComponent<Teleport>();
                teleport.navigationPlatform = navigationPlatform;
                teleport.intersectionMode = Teleport.IntersectionMode.LINE;//special default value
                teleport.transitionType = NavigationPlatform.TransitionType.INTERPOLATION;
                teleport.keepUserScale = false;
            }
            teleport.mainCamera = cameraGO;
            teleport.targetSelector = targetSelector;
            // Target rays start at the camera's far clip distance; SetFarClip keeps them in step
            // later.
            teleport.targetSelector.rayLength = cameraGO.GetComponent<Camera>().farClipPlane;

            if (worldGrab == null)
            {
                worldGrab = gameObject.AddComponent<WorldGrab>();
                worldGrab.grabMode = WorldGrab.GrabMode.RAY;
                worldGrab.rayLength = 1000f;
                worldGrab.useFallbackIntersectionClosestPixelInCameraSpace = true;
            }
            worldGrab.mainCameraGO = cameraGO;
            worldGrab.cameraRaycast = NavigationInitializer.instance.cameraRaycast;
            worldGrab.depthSamplingCameraRaycast = NavigationInitializer.instance.depthSamplingCameraRaycast;
        }

        /// <summary>
        /// Written at the end of Update, so while MapWorldGrabInput runs it still holds the
        /// previous frame's cursor position (zero on the first frame).
        /// </summary>
        Vector2 mousePosLF = Vector2.zero;

        void Update()
        {
            StoreCurrentNavigationPoseAsReference();

            // While a text field has focus, key presses belong to it, so all mapping is skipped;
            // the manual-input check and mouse sampling still run.
            if (!inputFieldSelectedFlag)
            {
                UpdateNavigationReset();

                UpdateHorizonAlignment();

                if (steeringSupportFlag)
                {
                    MapSteeringInput();
                }
                if (worldgrabSupportFlag)
                {
                    MapWorldGrabInput();
                }
            }

            CheckForManualNavigationInput();

            mousePosLF = mouseScreenSpacePosIA.action.ReadValue<Vector2>();
        }

        private void UpdateNavigationReset()
        {
            if (navigationResetKeyIA.action.WasPressedThisFrame())
            {
                navigationPlatform.TriggerNavigationReset();
            }
        }
        private void UpdateHorizonAlignment()
        {
            if (steering == null) return;

            if (horizonAlignmentKeyIA.action.WasPressedThisFrame())
            {
                steering.TriggerHorizontalAlignment(NavigationPlatform.TransitionType.INTERPOLATION);
            }
        }

        /// <summary>
        /// Builds a frame at the ray origin whose forward axis is the ray direction, and lets
        /// steering find the pivot along it. If steering returns null, pivotPoint stays null and
        /// the pivot display is not enabled.
        /// </summary>
        private void CalcPivotPoint(Vector2 mousePos)
        {
            var ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(mousePos);

            Matrix4x4 ray2WorldSpace = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
            pivotPoint = steering.CalcPivotPoint(ray2WorldSpace);
            if (pivotPoint != null)
            {
                steering.EnablePivotPoint(true);
                steering.SetPivotPointTransform(pivotPoint, null, null);
            }
        }

        /// <summary>
        /// Guarded so the per-frame call after the scroll timeout does not disable the pivot
        /// display again when none is set.
        /// </summary>
        private void DeactivatePivotPoint()
        {
            if (pivotPoint.HasValue)
            {
                pivotPoint = null;
                steering.EnablePivotPoint(false);
            }
        }

        private void MapSteeringInput()
        {
            if (steering == null) return;
            
            //-----------------------------------------------------------------------------

            void TranslateTowardsPivotPoint(float value)
            {
                // Does nothing without a pivot, so scroll or pan input is dropped if
                // CalcPivotPoint found no hit.
                if (pivotPoint.HasValue)
                {
                    // Offset to the pivot in camera-local axes, the frame MapTranslationInput is
                    // given for its direction.
                    var pivotPointDiff = Quaternion.Inverse(cameraGO.transform.rotation) * (pivotPoint.Value - cameraGO.transform.position);
                    var translationBrakeMultiplier = 5f;
                    // Distance to the pivot divided by the user's x scale. For example, distance 4
                    // at scale 2 gives 2, so the brake multiplier becomes 5 × 2 = 10; distance 0.5
                    // at scale 1 gives 5 × 0.5^1.5 ≈ 1.77.
                    var raySegment = pivotPointDiff.magnitude * (1f / transform.localScale.x);//if the user is scaled up, decrease to slow the scroll motion
                    if (raySegment > 1f)//speed up scroll when the user is too far away
                    {
                        translationBrakeMultiplier *= raySegment;
                    }
                    else //slow down the scroll motion
                    {
                        translationBrakeMultiplier *= Mathf.Pow(raySegment, 1.5f);
                    }

                    //do not go forward if scroll input pushed and close to pivot
                    if (raySegment <= 0.12f && value > 0f)
                    {
                        value = 0f;
                    }

                    // A zero offset normalizes to the zero vector in Unity, so standing exactly on
                    // the pivot produces no motion.
                    steering.MapTranslationInput(pivotPointDiff.normalized * value, 3f, translationBrakeMultiplier, null);
                }
            }

            //-----------------------------------------------------------------------------

            //mode change------------(START)
            if (rotationModeKeyIA.action.WasPressedThisFrame())
            {
                // Cycles YAW_PITCH_ROLL to YAW_PITCH to YAW and back; any other mode is left
                // unchanged by the key.
                if (steering.rotMode == Steering.RotMode.YAW_PITCH_ROLL)
                {
                    steering.SetRotationMode(Steering.RotMode.YAW_PITCH);
                }
                else if (steering.rotMode == Steering.RotMode.YAW_PITCH)
                {
                    steering.SetRotationMode(Steering.RotMode.YAW);
                }
                else if (steering.rotMode == Steering.RotMode.YAW)
                {
                    steering.SetRotationMode(Steering.RotMode.YAW_PITCH_ROLL);
                }
            }
            //mode change------------(END)


            //pivot point------------(START)
            Vector2 mousePos = mouseScreenSpacePosIA.action.ReadValue<Vector2>();
            // Left press picks a pivot under the cursor and release clears it, so orbiting and
            // panning below only work during a left drag that hit something.
            if (mouseButtonLeftIA.action.WasPressedThisFrame())
            {
                CalcPivotPoint(mousePos);
            }
            if (mouseButtonLeftIA.action.WasReleasedThisFrame())
            {
                DeactivatePivotPoint();
            }
            //pivot point------------(END)



            Vector3 translateInput = translate3DIA.action.ReadValue<Vector3>();
            Vector3 rotateInput = rotate3DIA.action.ReadValue<Vector3>();

            //navigation logic
            if (!mouseButtonLeftIA.action.IsPressed() && !mouseButtonMiddleIA.action.IsPressed())//do not fly while editing the 3D scene space
            {
                //WSAD inputs
                if (sprintModeKeyIA.action.IsPressed())
                {
                    // Sprint passes three times steering.transVel as the third argument instead of
                    // null.
                    steering.MapTranslationInput(translateInput, 3f, steering.transVel * 3f, null);
                }
                else
                {
                    steering.MapTranslationInput(translateInput, 3f, null, null);
                }
                //QE scroll
                var scrollInput = mouseScrollIA.action.ReadValue<float>();
                // Scroll is ignored while navigation is blocked or the cursor is over UI.
                if (scrollInput != 0f && !navigationBlockedFlag && !uiElementIntersectedFlag)
                {
                    lastScrollInputTime = Time.time;
                    if (!pivotPoint.HasValue)
                    {
                        // Reuses an existing pivot, so continuous scrolling keeps moving toward
                        // the same point even if the cursor drifts.
                        CalcPivotPoint(mousePos);
                    }
                    TranslateTowardsPivotPoint(-scrollInput);
                }
                else if(Time.time - lastScrollInputTime > 0.5f)//keep the pivot alive when not scrolling too long (>0.5s)
                {
                    // Also clears a pivot left from an earlier scroll once 0.5 s pass without
                    // scrolling; a left-click pivot is already cleared on release.
                    DeactivatePivotPoint();
                }
            }
            else if (mouseButtonLeftIA.action.IsPressed() && pivotPoint.HasValue)//pan operation for pivot point system
            {
                // With a left-drag pivot, the z axis of the 3D translate input moves along the
                // camera-to-pivot line instead of flying freely.
                TranslateTowardsPivotPoint(-translateInput.z);
            }

            // Orbit: keyboard yaw and pitch are inverted and mouse delta is clamped to ±30 and
            // halved. For example, delta (40, -10) adds +5 to x and +15 to y before rotating about
            // the pivot.
            if (mouseButtonLeftIA.action.IsPressed() && pivotPoint.HasValue && !mouseButtonRightIA.action.IsPressed())
            {
                rotateInput.y *= -1;
                rotateInput.x *= -1;
                var yAdd = mouseDeltaIA.action.ReadValue<Vector2>();
                rotateInput.x -= Mathf.Clamp(yAdd.y, -30f, 30f) * 0.5f;
                rotateInput.y += Mathf.Clamp(yAdd.x, -30f, 30f) * 0.5f;

                steering.MapRotationInput(rotateInput, Matrix4x4.Translate(pivotPoint.Value));
            }
            else if (!mouseButtonLeftIA.action.IsPressed() && !mouseButtonMiddleIA.action.IsPressed())
            {
                // Right drag looks around in camera space. The vertical delta is negated before
                // clamping, which gives the same sign as the orbit's subtraction.
                if (mouseButtonRightIA.action.IsPressed())
                {
                    var yAdd = mouseDeltaIA.action.ReadValue<Vector2>();
                    rotateInput.x += Mathf.Clamp(-yAdd.y, -30f, 30f) * 0.5f;
                    rotateInput.y += Mathf.Clamp(yAdd.x, -30f, 30f) * 0.5f;
                }
                steering.MapRotationInput(rotateInput, cameraGO.transform.localToWorldMatrix);
            }

            // Scale input is read while the left button is held, so pivot scaling can run during
            // an orbit.
            if (!mouseButtonMiddleIA.action.IsPressed() && !mouseButtonRightIA.action.IsPressed())//do not scale while editing the 3D scene space
            {
                float scaleInput = scaleIA.action.ReadValue<float>();
                Matrix4x4 transformationSpace = cameraGO.transform.localToWorldMatrix;//standard

                if (pivotPoint.HasValue)
                {
                    // Keeps the camera's rotation and lossy scale but moves the scaling origin to
                    // the pivot, so the scene scales about that point.
                    transformationSpace = Matrix4x4.TRS(pivotPoint.Value, transformationSpace.rotation, transformationSpace.lossyScale);
                }

                steering.MapScaleInput(scaleInput, transformationSpace);
            }
        }

        private void MapWorldGrabInput()
        {
            if (worldGrab == null) return;
            // Any running grab ends as soon as the cursor is over UI, and no new grab starts
            // there.
            if (uiElementIntersectedFlag)
            {
                worldGrab.StopWorldGrab();
                return;
            }

            //world grab with mouse----------------------(START)
            if (mouseButtonMiddleIA.action.IsPressed() && !mouseButtonLeftIA.action.IsPressed() && !mouseButtonRightIA.action.IsPressed())//do not grab while editing the 3D scene space
            {
                Vector2 mousePos = mouseScreenSpacePosIA.action.ReadValue<Vector2>();
                // Inverse of this object's local-to-world matrix; it re-expresses both world-space
                // rays in this object's own space before they reach WorldGrab.
                Matrix4x4 screenSpaceRayToWorldUserSpace = this.transform.localToWorldMatrix.inverse;
                var ray = cameraGO.GetComponent<Camera>().ScreenPointToRay(mousePos);
                Matrix4x4 ray2WorldSpace = Matrix4x4.Translate(ray.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(ray.direction, Vector3.up));
                ray2WorldSpace = screenSpaceRayToWorldUserSpace * ray2WorldSpace;
                // Previous-frame ray from the stored cursor position, cast through the camera as
                // it is now.
                var rayLF = cameraGO.GetComponent<Camera>().ScreenPointToRay(mousePosLF);//lf stands for last frame data
                Matrix4x4 ray2WorldSpaceLF = Matrix4x4.Translate(rayLF.origin) * Matrix4x4.Rotate(Quaternion.LookRotation(rayLF.direction, Vector3.up));
                ray2WorldSpaceLF = screenSpaceRayToWorldUserSpace * ray2WorldSpaceLF;
                // On the press frame the grab starts and is then updated with the same rays in the
                // same frame.
                if (mouseButtonMiddleIA.action.WasPressedThisFrame())
                {
                    worldGrab.StartSingleControllerWorldGrab(ray2WorldSpace, ray2WorldSpaceLF);
                }

                //calc transform
                worldGrab.UpdateSingleControllerWorldGrab(ray2WorldSpace, ray2WorldSpaceLF);
            }
            // Checked outside the drag condition so releasing the middle button always ends the
            // grab, even if another button was pressed meanwhile.
            if (mouseButtonMiddleIA.action.WasReleasedThisFrame())
            {
                worldGrab.StopWorldGrab();
            }
        }
        //world grab with mouse----------------------(END)

        public override void SetFarClip(float value)
        {
            // Only the teleport target ray length follows the far clip; the steering and world
            // grab ray lengths are not changed here.
            teleport.targetSelector.rayLength = value;
        }
    }
}
