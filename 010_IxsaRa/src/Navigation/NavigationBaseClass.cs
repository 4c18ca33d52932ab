using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Navigation
{
    /// <summary>
    /// Base for every navigation technique; it sits on the same GameObject as the
    /// NavigationPlatform, which Awake fetches with GetComponent.
    /// </summary>
    public abstract class NavigationBaseClass : MonoBehaviour
    {
        public bool steeringSupportFlag = true;
        public bool teleportSupportFlag = true;
        public bool worldgrabSupportFlag = true;
        public bool arNavigationSupportFlag = false;

        public TargetSelector targetSelector;

        // Transformation from last session for navigation input detection
        Vector3 posRef;
        Quaternion rotRef;
        Vector3 scaleRef;

        //reference to main camera
        public GameObject cameraGO;

        //reference to navigation platform
        public NavigationPlatform navigationPlatform;

        protected bool navigationBlockedFlag = false;
        protected bool uiElementIntersectedFlag = false;
        protected bool inputFieldSelectedFlag = false;

        /// <summary>
        /// Event that is triggered when the AR navigation support flag changes.
        /// </summary>
        public UnityEvent<bool> arNavigationSupportFlagStateChangedEvent = new UnityEvent<bool>();

        /// <summary>
        /// Sets the far clip plane of the camera.
        /// </summary>
        /// <param name="value">The new far clip plane value.</param>
        public abstract void SetFarClip(float value);


        // functions
        /// <summary>
        /// Initializes the component.
        /// </summary>
        public abstract void Init();


        /// <summary>
        /// Called when the script instance is being loaded.
        /// </summary>
        protected virtual void Awake()
        {
            // GetComponent returns null when no NavigationPlatform sits on this object, and
            // CheckForManualNavigationInput would then throw.
            navigationPlatform = GetComponent<NavigationPlatform>();

            // load from prefs for testig purposes
            if (PlayerPrefs.HasKey("SteeringSupport"))
            {
                // Stored values override the inspector defaults, and each Enable call writes the
                // value straight back to PlayerPrefs.
                EnableSteeringSupport(PlayerPrefs.GetInt("SteeringSupport") == 1 ? true : false);
            }

            if (PlayerPrefs.HasKey("TeleportSupport"))
            {
                EnableTeleportSupport(PlayerPrefs.GetInt("TeleportSupport") == 1 ? true : false);
            }

            if (PlayerPrefs.HasKey("WorldgrabSupport"))
            {
                EnableWorldgrabSupport(PlayerPrefs.GetInt("WorldgrabSupport") == 1 ? true : false);
            }
        }

        /// <summary>
        /// Enables or disables steering support.
        /// </summary>
        /// <param name="flag">True to enable steering support, false to disable.</param>
        public void EnableSteeringSupport(bool flag)
        {
            steeringSupportFlag = flag;

            PlayerPrefs.SetInt("SteeringSupport", flag ? 1 : 0);
        }

        /// <summary>
        /// Enables or disables teleport support.
        /// </summary>
        /// <param name="flag">True to enable teleport support, false to disable.</param>
        public void EnableTeleportSupport(bool flag)
        {
            teleportSupportFlag = flag;

            PlayerPrefs.SetInt("TeleportSupport", flag ? 1 : 0);
        }

        /// <summary>
        /// Enables or disables worldgrab support.
        /// </summary>
        /// <param name="flag">True to enable worldgrab support, false to disable.</param>
        public void EnableWorldgrabSupport(bool flag)
        {
            worldgrabSupportFlag = flag;

            PlayerPrefs.SetInt("WorldgrabSupport", flag ? 1 : 0);
        }


        /// <summary>
        /// Enables or disables AR navigation support.
        /// </summary>
        /// <param name="flag">True to enable AR navigation support, false to disable.</param>
        public void EnableARNavigationSupport(bool flag)
        {
            // Unlike the other three flags this one is not saved to PlayerPrefs, so it starts from
            // the inspector value each run.
            arNavigationSupportFlag = flag;
            // Listeners are told on every call, even when the value is unchanged.
            arNavigationSupportFlagStateChangedEvent.Invoke(arNavigationSupportFlag);
        }

        /// <summary>
        /// Stores the current navigation pose as a reference.
        /// </summary>
        public void StoreCurrentNavigationPoseAsReference()
        {
            // Local values are used so that moves of a parent do not count as manual navigation in
            // CheckForManualNavigationInput.
            posRef = transform.localPosition;
            rotRef = transform.localRotation;
            scaleRef = transform.localScale;
        }

        /// <summary>
        /// Checks for manual navigation input.
        /// </summary>
        public void CheckForManualNavigationInput()
        {
            // Any nonzero change counts, with no tolerance, so tiny float drift also reads as
            // manual input; later checks are skipped once one has fired.
            bool manualNavigation = false;

            Vector3 pos = transform.localPosition;
            Vector3 diffPos = pos - posRef;
            // Compares against the last stored reference, so StoreCurrentNavigationPoseAsReference
            // has to run before this check or the result is measured against a stale or default
            // pose.
            if (diffPos.magnitude > 0)
            {
                manualNavigation = true;
            }

            if (!manualNavigation)
            {
                Vector3 scale = transform.localScale;
                Vector3 diffScale = scale - scaleRef;
                if (diffScale.magnitude > 0)
                {
                    manualNavigation = true;
                }
            }

            if (!manualNavigation)
            {
                Quaternion rot = transform.localRotation;
                // The relative rotation from reference to current; an angle of zero means no turn
                // at all.
                Quaternion diffRot = Quaternion.Inverse(rotRef) * rot;
                float angle = 0.0f;
                Vector3 axis = Vector3.zero;
                diffRot.ToAngleAxis(out angle, out axis);
                if (angle != 0.0f)
                {
                    manualNavigation = true;
                }
            }

            // The platform raises its event only when the flag actually changes.
            navigationPlatform.SetManualNavigationInputFlag(manualNavigation);
        }

        /// <summary>
        /// Sets the navigation blocked flag.
        /// </summary>
        /// <param name="flag">True to block navigation, false to allow navigation.</param>
        public void SetNavigationBlockedFlag(bool flag)
        {
            navigationBlockedFlag = flag;
        }

        /// <summary>
        /// Registers a UnityEvent that is triggered when the UI element intersected flag has changed.
        /// </summary>
        /// <param name="uiElementIntersectedFlagHasChangedEvent">The UnityEvent to register.</param>
        public void RegisterUIElementIntersectedFlagHasChangedEvent(UnityEvent<bool> uiElementIntersectedFlagHasChangedEvent)
        {
            // The listener stays on the passed event for the event's lifetime; registering twice
            // adds a second listener.
            uiElementIntersectedFlagHasChangedEvent.AddListener((flag) => uiElementIntersectedFlag = flag);

        }

        /// <summary>
        /// Registers an event listener for the input field selected state changed event.
        /// </summary>
        /// <param name="inputFieldSelectedStateHasChangedEvent">The UnityEvent representing the input field selected state changed event.</param>
        public void RegisterInputFieldSelectedStateHasChangedEvent(UnityEvent<bool> inputFieldSelectedStateHasChangedEvent)
        {
            inputFieldSelectedStateHasChangedEvent.AddListener((flag) => inputFieldSelectedFlag = flag);
        }

    }
}
