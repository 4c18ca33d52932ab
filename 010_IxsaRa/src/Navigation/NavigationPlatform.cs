using UnityEngine;
using UnityEngine.Events;
using System.Threading.Tasks;
using System;

using LayerControl;

namespace IxsaRa.Navigation
{
    /// <summary>
    /// This class controls the navigation technique used to interact in IxsaRa VRE.
    /// It enables the integration of different variance of viewing setups.
    /// It also provides access to common feedback elements from the loading screen and the curtain controller.
    /// </summary>
    public class NavigationPlatform : MonoBehaviour
    {
        /// <summary>
        /// Event that is triggered when the navigation is reset.
        /// </summary>
        public UnityEvent navigationResetEvent = new UnityEvent();

        /// <summary>
        /// Event that is triggered when navigation transform movement state changes.
        /// </summary>
        public UnityEvent<bool> navTransformMovementStateChangedEvent = new UnityEvent<bool>();

        /// <summary>
        /// Event that is triggered when navigation transform changes.
        /// </summary>
        public UnityEvent<bool> navTransformChangedEvent = new UnityEvent<bool>();

        /// <summary>
        /// Event that is triggered when navigation scale changes.
        /// </summary>
        public UnityEvent<float> navScaleChangedEvent = new UnityEvent<float>();

        /// <summary>
        /// Event that is triggered when the state of manual navigation input is changed.
        /// </summary>
        public UnityEvent<bool> manualNavigationInputStateChanged = new UnityEvent<bool>();

        // Used to track if transformation has been changed from last frame
        bool transformChangedFlagLF = false;
        /// <summary>
        /// Pose of the previous frame, compared in LateUpdate so it catches changes made in Update.
        /// </summary>
        Vector3 posLF;
        Vector3 eulerLF;
        Vector3 scaleLF;

        //Optional component for transform interpolation
        private TransformInterpolator transformInterpolator = null;

        /// <summary>
        /// User is currently navigating manually
        /// This flag is used internally - don't use it to check if software navigation is permitted.
        /// </summary>
        bool manualNavigationInputFlag = false;

        public GameObject mainCamera;

        // Awake is called when the script instance is being loaded
        private void Awake()
        {
            // A TransformInterpolator already on the object is reused; one is added only when none
            // is found.
            if (transformInterpolator == null)
            {
                transformInterpolator = gameObject.GetComponent<TransformInterpolator>();
            }
            //Add a transform interpolator if none has been found
            if (transformInterpolator == null)
            {
                transformInterpolator = gameObject.AddComponent<TransformInterpolator>();
            }
        }

        // Start is called before the first frame update
        void Start()
        {
            posLF = transform.localPosition;
            eulerLF = transform.localEulerAngles;
            scaleLF = transform.localScale;
        }

        /// <summary>
        /// Checks for transform changes after all updates of the frame.
        /// </summary>
        protected virtual void LateUpdate()
        {
            CheckForTransformChanges();
        }

        /// <summary>
        /// Checks for transform changes.
        /// </summary>
        void CheckForTransformChanges()
        {
            bool scaleChanged = false;
            bool transformChanged = false;
            // Position and euler angles use an exact check, while scale uses a tolerance of
            // 0.000001.
            if ((transform.localPosition - posLF).magnitude > 0)
            {
                transformChanged = true;
            }
            // Euler angles can jump, for example from 359 to 0, which also counts as a change.
            if ((transform.localEulerAngles - eulerLF).magnitude > 0)
            {
                transformChanged = true;
            }
            // Only the x axis is checked for scale, so the scale is assumed to be uniform.
            if (Mathf.Abs(transform.localScale.x - scaleLF.x) > 0.000001f)
            {
                scaleChanged = true;
                transformChanged = true;
            }
            // Fired every frame with the current state; the event below fires only on a change
            // between moving and still.
            navTransformChangedEvent.Invoke(transformChanged);

            if (transformChanged != transformChangedFlagLF)
            {
                navTransformMovementStateChangedEvent.Invoke(transformChanged);
            }
            transformChangedFlagLF = transformChanged;

            if (scaleChanged)
            {
                // Reports the x scale alone, the same value used for the check.
                navScaleChangedEvent.Invoke(transform.localScale.x);
            }
            posLF = transform.localPosition;
            eulerLF = transform.localEulerAngles;
            scaleLF = transform.localScale;
        }

        /// <summary>
        /// Triggers the navigation reset.
        /// </summary>
        public void TriggerNavigationReset()
        {
            navigationResetEvent.Invoke();
        }


        /// <summary>
        /// Applies the navigation pose to the object.
        /// </summary>
        /// <param name="pos">The new position of the object.</param>
        /// <param name="rot">The new rotation of the object.</param>
        /// <param name="scale">The new scale of the object.</param>
        /// <param name="transitionType">The type of transition to use.</param>
        /// <param name="referenceMode">The reference mode to use.</param>
        /// <param name="transitionProcessStartedCallback">The callback to invoke when the transition process starts.</param>
        /// <param name="transitionExecutedCallback">The callback to invoke when the transition is executed.</param>
        /// <param name="transitionProcessFinishedCallback">The callback to invoke when the transition process finishes.</param>
        /// <param name="fadeInTime">The time it takes to fade in.</param>
        /// <param name="fadeOneTime">The time it takes to fade out.</param>
        public async Task ApplyNavigationPose(Vector3 pos,
                                                Quaternion rot,
                                                Vector3 scale,
                                                TransitionType transitionType,
                                                ReferenceMode referenceMode = ReferenceMode.CAMERA,
                                                System.Action transitionProcessStartedCallback = null,
                                                System.Action transitionExecutedCallback = null,
                                                System.Action transitionProcessFinishedCallback = null,
                                                float fadeInTime = -1,
                                                float fadeOneTime = -1)
        {
            //Uninterpolated, direct transition
            if (transitionType == TransitionType.INSTANT)
            {
                if (transitionProcessStartedCallback != null)
                {
                    transitionProcessStartedCallback();
                }

                ApplyNavigationPoseDirectly(pos, rot, scale, referenceMode);

                if (transitionExecutedCallback != null)
                {
                    transitionExecutedCallback();
                }

                if (transitionProcessFinishedCallback != null)
                {
                    transitionProcessFinishedCallback();
                }
            }
            //The transition is performed by fading to black and fading back in
            else if (transitionType == TransitionType.FADE_TO_BLACK)
            {
                if (fadeInTime < 0)
                {
                    fadeInTime = 0.8f;
                }

                if (fadeOneTime < 0)
                {
                    fadeOneTime = 0.4f;
                }


                if (transitionProcessStartedCallback != null)
                {
                    transitionProcessStartedCallback();
                }
                // The screen is black before the pose is set, so the jump is hidden; defaults are
                // 0.8 s to black and 0.4 s back.
                await CurtainController.Instance.FadeIn(fadeInTime);

                ApplyNavigationPoseDirectly(pos, rot, scale, referenceMode);

                if (transitionExecutedCallback != null)
                {
                    transitionExecutedCallback();
                }

                await CurtainController.Instance.FadeOut(fadeOneTime);

                if (transitionProcessFinishedCallback != null)
                {
                    transitionProcessFinishedCallback();
                }
            }
            //The transition is performed by using interpolation
            else if (transitionType == TransitionType.INTERPOLATION)
            {
                // The callbacks are not invoked on this path, and the task ends before the
                // animation finishes.
                if (transformInterpolator != null)
                {
                    //Use a short animation time to hide the jump between navigation positions
                    float animationTime = 2.5f;

                    transformInterpolator.StartAnimation(pos, rot, scale, animationTime, true);
                }

            }
        }

        /// <summary>
        /// Sets the navigation pose immediately without any transition.
        /// </summary>
        /// <param name="pos">The new position of the object.</param>
        /// <param name="rot">The new rotation of the object.</param>
        /// <param name="scale">The new scale of the object.</param>
        /// <param name="referenceMode">The reference mode to use.</param>
        void ApplyNavigationPoseDirectly(Vector3 pos, Quaternion rot, Vector3 scale, ReferenceMode referenceMode)
        {
            //Use platform as reference frame
            if (referenceMode == ReferenceMode.PLATFORM)
            {
                transform.localPosition = pos;
                transform.localRotation = rot;
                transform.localScale = scale;
            }
            //Use the main camera as reference frame
            else if (referenceMode == ReferenceMode.CAMERA)
            {
                //Compensate the heading of the camera relative to the platform
                Quaternion camHeading = Quaternion.Inverse(transform.rotation) * mainCamera.transform.rotation;
                // The inverse of the camera's heading within the platform; only its yaw is kept,
                // so pitch and roll of the head are ignored.
                camHeading = Quaternion.Inverse(camHeading);
                camHeading = Quaternion.Euler(0, camHeading.eulerAngles.y, 0);
                // This puts the camera, not the platform, on the heading rot.
                transform.localRotation = rot * camHeading;

                //Compensate the horizontal camera offset within the platform
                Vector3 camOffset = mainCamera.transform.position - transform.position;
                // The world offset is converted to platform units, then scaled to the target
                // scale; for example, an offset of 2 at a lossy scale of 2 and a target scale of 3
                // becomes 3.
                camOffset *= 1.0f / transform.lossyScale.x;
                // Only the horizontal offset is removed, so the camera's height within the
                // platform is kept.
                camOffset.y = 0;
                camOffset *= scale.x;
                transform.localPosition = pos - camOffset;
                transform.localScale = scale;
            }

            // Runs after both reference modes.
            LoadingScreenController.Instance.SnapLoadingPanel();
        }

        /// <summary>
        /// Gets the navigation pose of the object.
        /// </summary>
        /// <param name="pos">The position of the object. This parameter is passed by reference.</param>
        /// <param name="rot">The rotation of the object as a quaternion. This parameter is passed by reference.</param>
        /// <param name="scale">The scale of the object. This parameter is passed by reference.</param>
        /// <param name="referenceMode">The reference mode to use.</param>
        public void GetNavigationPose(ref Vector3 pos, ref Quaternion rot, ref Vector3 scale, ReferenceMode referenceMode = ReferenceMode.PLATFORM)
        {
            //Use platform as reference frame
            if (referenceMode == ReferenceMode.PLATFORM)
            {
                pos = transform.localPosition;
                rot = transform.localRotation;
                scale = transform.localScale;
            }
            //Use the main camera as reference frame
            else if (referenceMode == ReferenceMode.CAMERA)
            {
                //Create transformation from main camera
                Matrix4x4 cam = transform.worldToLocalMatrix * mainCamera.transform.localToWorldMatrix;
                // Drops the camera height so the pose stays at floor level while keeping the
                // camera's heading and horizontal place.
                cam = Matrix4x4.TRS(new Vector3(cam.GetPosition().x, 0, cam.GetPosition().z), cam.rotation, cam.lossyScale);

                //Backtransform
                Matrix4x4 m = transform.localToWorldMatrix * cam;
                // Unlike the PLATFORM mode, CAMERA mode returns world values.
                pos = m.GetPosition();
                rot = m.rotation;
                scale = m.lossyScale;
            }
        }

        /// <summary>
        /// Registers a transition event listener.
        /// </summary>
        /// <param name="listener">The action to be registered as a transitionEvent listener.</param>
        public void RegisterTransitionEventListener(UnityAction<bool> listener)
        {
            if (transformInterpolator != null)
            {
                transformInterpolator.transitionEvent.AddListener(listener);
            }
        }

        /// <summary>
        /// Sets the manual navigation input flag.
        /// </summary>
        /// <param name="flag">The new flag value.</param>
        public void SetManualNavigationInputFlag(bool flag)
        {
            // Listeners hear only real changes, not each call.
            if (manualNavigationInputFlag != flag)
            {
                manualNavigationInputFlag = flag;
                manualNavigationInputStateChanged.Invoke(manualNavigationInputFlag);
            }
        }

        /// <summary>
        /// Returns the manual navigation input flag.
        /// </summary>
        /// <returns>The manual navigation input flag.</returns>
        public bool GetManualNavigationInputFlag()
        {
            return manualNavigationInputFlag;
        }

        /// <summary>
        /// Returns the explicit navigation input flag.
        /// </summary>
        /// <returns>The explicit navigation input flag.</returns>
        public bool GetExplicitNavigationInputFlag()
        {
            // Returns the same value as GetManualNavigationInputFlag.
            return manualNavigationInputFlag;//workaround
        }


        public enum ReferenceMode { PLATFORM, CAMERA, OBJECT, REFERENCE, InitialCalibration, WORLD = PLATFORM, head = CAMERA }
        public enum TransitionType { INSTANT, FADE_TO_BLACK, INTERPOLATION, FADE_IN_FADE_OUT = FADE_TO_BLACK, ABSOLUTE = INSTANT, JUMP = INSTANT, Animated = INTERPOLATION, LINEAR = INTERPOLATION, direct = INSTANT }
    }
}
