/*
 * Builds the navigation rig for a viewing setup. A single scene-wide instance creates two
 * camera-raycast helpers at load. InitNavigationSetup then makes a NavigationPlatform and attaches
 * one navigation technique chosen by the setup type, either by adding components in code or by
 * instantiating a configured prefab. Both paths end the same way: the technique gets a
 * TargetSelector and the viewing setup's first camera, the platform is registered with the viewing
 * setup, and Init runs last so it sees every reference. The created platform is kept in a field
 * that GetNavigationPlatform, the Register methods and DestroyNavigationSetup all read.
 */
using UnityEngine;
using IxsaRa.InputSystem;
using LayerControl;
using IxsaRa.CameraRaycast;
using UnityEngine.Events;
using IxsaRa.ViewingSetupModule;
using static IxsaRa.ViewingSetupModule.NavigationSetupType;
using static IxsaRa.ViewingSetupModule.NavigationSetupType.Type;

namespace IxsaRa.Navigation
{
    /// <summary>
    // Creates all neccessary objects for navigation
    /// </summary>
    public class NavigationInitializer : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to reach Awake; later instances remove their own component and
        /// never overwrite it.
        /// </summary>
        public static NavigationInitializer instance;

        /// <summary>
        /// Holds the platform from the latest InitNavigationSetup call; each call overwrites it, so
        /// DestroyNavigationSetup only reaches the most recent platform.
        /// </summary>
        NavigationPlatform localNavigationPlatform;

        /// <summary>
        /// Created in Awake with the initializer defaults: a 16x16 texture, field of view 0.0001,
        /// clip planes 0.01 to 100, and the culling mask toggled for the Ignore Raycast and Avatars
        /// layers.
        /// </summary>
        public CameraRaycastObject cameraRaycast;
        /// <summary>
        /// Uses the same settings as cameraRaycast except for a 64x64 texture.
        /// </summary>
        public CameraRaycastObject depthSamplingCameraRaycast;

        /// <summary>
        /// When initFromPrefab is on, InitNavigationSetup instantiates the matching prefab below
        /// instead of adding components in code; that prefab must carry both a NavigationPlatform
        /// and the technique component the branch looks up.
        /// </summary>
        [Header("Navigation Platform Prefabs")]
        [SerializeField] bool initFromPrefab = false;

        /// <summary>
        /// Only the prefab field of each entry is read, and only on the prefab path;
        /// PluraViewNavigationSetup is the sole source for the PLURAVIEW type.
        /// </summary>
        [SerializeField] NavigationSetupType KeyboardAndMouseNavigation;
        [SerializeField] NavigationSetupType KeyboardAndMouseAndTouchNavigation;
        [SerializeField] NavigationSetupType TouchNavigation;
        [SerializeField] NavigationSetupType TouchARNavigation;
        [SerializeField] NavigationSetupType HMDControllerNavigation;
        [SerializeField] NavigationSetupType PluraViewNavigationSetup;


        // Awake is called when the script instance is being loaded
        private void Awake()
        {
            // Singleton
            if ((instance != null) && (instance != this))
            {
                // Destroys only this component, not its GameObject, and returns before the raycast
                // helpers are created, so a duplicate adds no extra helpers.
                Destroy(this);
                return;
            }
            instance = this;


            GameObject navigationCameraRaycast = new GameObject("CameraRaycast_ForNavigation");
            // Passing false keeps the new object's identity local pose, so the helper sits exactly
            // at this object's position and orientation.
            navigationCameraRaycast.transform.SetParent(transform, false);
            cameraRaycast = NavigationCameraRaycastInitializer.CreateCameraRaycastInstance(navigationCameraRaycast);

            GameObject depthSamplerGO = new GameObject("CameraRaycast_DepthSamplerForNavigation");
            depthSamplerGO.transform.SetParent(transform, false);
            depthSamplingCameraRaycast = NavigationCameraRaycastInitializer.CreateCameraRaycastInstance(depthSamplerGO, 64, 64);
        }

        /// <summary>
        /// Initializes a navigation setup.
        /// </summary>
        /// <param name="viewingSetup">The viewing setup.</param>
        /// <param name="navigationSetupType">The navigation setup type.</param>
        /// <returns>The navigation platform.</returns>
        public NavigationPlatform InitNavigationSetup(ViewingSetupModule.ViewingSetup viewingSetup, ViewingSetupModule.NavigationSetupType.Type navigationSetupType)
        {
            Debug.Log("InitNavigationSetup: " + navigationSetupType);
            if (initFromPrefab)
            {
                // This path can return early for an unknown type, which leaves
                // localNavigationPlatform unchanged (null before any setup).
                InitNavigationPlatformFromPrefab(viewingSetup, navigationSetupType);
            }
            else
            {
                // create the basic navigation platform first
                InitNavigationPlatform(viewingSetup);

                // create and init with the navigation specific componenents
                InitNavigationTechniques(localNavigationPlatform, viewingSetup, navigationSetupType);
            }

            // On the code path an unknown type still returns a registered platform that has no
            // navigation technique attached.
            return localNavigationPlatform;
        }

        /// <summary>
        /// Destroys the navigation setup by destroying the local navigation platform.
        /// </summary>
        public void DestroyNavigationSetup()
        {
            if (localNavigationPlatform != null)
            {
                // DestroyImmediate removes the platform GameObject, the technique and the
                // interpolator on it within this call rather than at frame end; TargetSelectors
                // added to the viewing setup stay where they are.
                DestroyImmediate(localNavigationPlatform.gameObject);
            }
        }

        /// <summary>
        /// Initializes the navigation platform.
        /// </summary>
        /// <param name="viewingSetup">The viewing setup.</param>
        void InitNavigationPlatform(ViewingSetupModule.ViewingSetup viewingSetup)
        {
            GameObject clientObject = new GameObject("NavigationPlatform");
            // Adding NavigationPlatform runs its Awake, which attaches a TransformInterpolator to
            // this new GameObject.
            localNavigationPlatform = clientObject.AddComponent<NavigationPlatform>();
            // Camera index 0 is the reference that ApplyNavigationPose and GetNavigationPose use
            // in CAMERA mode, so it must be set before any pose is applied that way.
            localNavigationPlatform.mainCamera = viewingSetup.GetCameraGO(0);
            viewingSetup.RegisterNavigationPlatform(localNavigationPlatform);
        }

        /// <summary>
        /// Initializes the navigation techniques for the specified navigation platform, viewing setup, and navigation setup type.
        /// </summary>
        /// <param name="navigationPlatform">The navigation platform.</param>
        /// <param name="viewingSetup">The viewing setup.</param>
        /// <param name="navigationSetup">The navigation setup type.</param>
        void InitNavigationTechniques(NavigationPlatform navigationPlatform, ViewingSetupModule.ViewingSetup viewingSetup, ViewingSetupModule.NavigationSetupType.Type navigationSetup)
        {
            // keyboard and mouse navigation
            if (navigationSetup == KEYBOARD_MOUSE)
            {
                // The technique goes on the platform's own GameObject because
                // NavigationBaseClass.Awake finds the platform with GetComponent; that Awake also
                // reloads the steering, teleport and worldgrab flags from PlayerPrefs.
                NavigationKeyboardAndMouse navigation = navigationPlatform.gameObject.AddComponent<NavigationKeyboardAndMouse>();
                navigation.targetSelector = viewingSetup.gameObject.AddComponent<TargetSelector>();
                navigation.cameraGO = viewingSetup.GetCameraGO(0);
                navigation.gameObject.AddComponent<NavigationKeyboardAndMouseInputAssignment>();
                // Init is called only after targetSelector and cameraGO are assigned so that it
                // can use them; every branch keeps this order.
                navigation.Init();
            }
            // keyboard and mouse navigation & touch navigation for mobile devices
            else if (navigationSetup == KEYBOARD_MOUSE_TOUCH)
            {
                NavigationKeyboardAndMouseAndTouch navigation = navigationPlatform.gameObject.AddComponent<NavigationKeyboardAndMouseAndTouch>();
                navigation.targetSelector = viewingSetup.gameObject.AddComponent<TargetSelector>();
                navigation.cameraGO = viewingSetup.GetCameraGO(0);
                navigation.gameObject.AddComponent<NavigationKeyboardAndMouseAndTouchInputAssignment>();
                navigation.Init();
            }
            // touch navigation for mobile devices
            else if (navigationSetup == TOUCH)
            {
                // The touch and touch-AR branches add no input assignment component, unlike the
                // keyboard and HMD branches.
                NavigationTouch navigation = navigationPlatform.gameObject.AddComponent<NavigationTouch>();
                navigation.targetSelector = viewingSetup.gameObject.AddComponent<TargetSelector>();
                navigation.cameraGO = viewingSetup.GetCameraGO(0);
                navigation.Init();
            }
            // touch and AR navigation for mobile devices
            else if (navigationSetup == TOUCH_AR)
            {
                NavigationTouchAndAR navigation = navigationPlatform.gameObject.AddComponent<NavigationTouchAndAR>();
                navigation.targetSelector = viewingSetup.gameObject.AddComponent<TargetSelector>();
                navigation.cameraGO = viewingSetup.GetCameraGO(0);
                navigation.Init();
            }
            else if (navigationSetup == HMD_CONTROLLERS)
            {
                NavigationTrackedControllerHMD navigation = navigationPlatform.gameObject.AddComponent<NavigationTrackedControllerHMD>();
                navigation.cameraGO = viewingSetup.GetCameraGO(0);
                navigation.targetSelector = viewingSetup.gameObject.AddComponent<TargetSelector>();
                // The selector is tuned here, before Init; the prefab path applies the same four
                // values.
                navigation.targetSelector.rayLength = 25;
                navigation.targetSelector.parabolaVelocity = 10f;
                navigation.targetSelector.parabolaSamplingTimeStep = 0.05f;
                navigation.targetSelector.parabolaMaxSegmentCount = 35;


                // Controller origin 0 must contain a child named PointerProxyRight and origin 1 a
                // child named PointerProxyLeft; each child gets its own input adapter tagged with
                // its hand.
                navigation.rightInputAdapter = OVRExtensions.FindChildRecursive(viewingSetup.GetControllerOrigin(0).transform, "PointerProxyRight").gameObject.AddComponent<InputAdapterHMDController>();
                navigation.rightInputAdapter.controllerType = InputAdapterHMDController.ControllerType.RIGHT;

                navigation.leftInputAdapter = OVRExtensions.FindChildRecursive(viewingSetup.GetControllerOrigin(1).transform, "PointerProxyLeft").gameObject.AddComponent<InputAdapterHMDController>();
                navigation.leftInputAdapter.controllerType = InputAdapterHMDController.ControllerType.LEFT;


                // Ties the translation direction to the right controller.
                navigation.translationDirectionReference = NavigationTrackedControllerHMD.TranslationDirectionReference.RIGHT;
                navigation.gameObject.AddComponent<NavigationTrackedControllerHMDInputAssignment>();
                navigation.Init();
            }
            else
            {
                // Only logs a message; the caller still receives the bare platform created
                // earlier.
                Debug.Log("Navigation type " + navigationSetup + " not implemented");
            }
        }

        /// <summary>
        /// Initializes the navigation platform from a prefab.
        /// </summary>
        /// <param name="viewingSetup">The viewing setup.</param>
        /// <param name="navigationSetupType">The type of navigation setup.</param>
        void InitNavigationPlatformFromPrefab(ViewingSetupModule.ViewingSetup viewingSetup, ViewingSetupModule.NavigationSetupType.Type navigationSetupType)
        {
            NavigationBaseClass navigation = null;

            // keyboard and mouse navigation
            if (navigationSetupType == KEYBOARD_MOUSE)
            {
                // Instantiating runs the Awake methods of the prefab's components before any
                // references are set below, so those Awake methods cannot rely on cameraGO or
                // targetSelector.
                GameObject go = Instantiate(KeyboardAndMouseNavigation.prefab);
                localNavigationPlatform = go.GetComponent<NavigationPlatform>();
                navigation = go.GetComponent<NavigationKeyboardAndMouse>();
            }
            // keyboard and mouse navigation & touch navigation for mobile devices
            else if (navigationSetupType == KEYBOARD_MOUSE_TOUCH)
            {
                GameObject go = Instantiate(KeyboardAndMouseAndTouchNavigation.prefab);
                localNavigationPlatform = go.GetComponent<NavigationPlatform>();
                navigation = go.GetComponent<NavigationKeyboardAndMouseAndTouch>();
            }
            // touch navigation for mobile devices
            else if (navigationSetupType == TOUCH)
            {
                GameObject go = Instantiate(TouchNavigation.prefab);
                localNavigationPlatform = go.GetComponent<NavigationPlatform>();
                navigation = go.GetComponent<NavigationTouch>();
            }
            // touch and AR navigation for mobile devices
            else if (navigationSetupType == TOUCH_AR)
            {
                GameObject go = Instantiate(TouchARNavigation.prefab);
                localNavigationPlatform = go.GetComponent<NavigationPlatform>();
                navigation = go.GetComponent<NavigationTouchAndAR>();
            }
            // navigation for hmd based interaction tools
            else if (navigationSetupType == HMD_CONTROLLERS)
            {
                GameObject go = Instantiate(HMDControllerNavigation.prefab);
                localNavigationPlatform = go.GetComponent<NavigationPlatform>();
                navigation = go.GetComponent<NavigationTrackedControllerHMD>();

                // set references
                NavigationTrackedControllerHMD navigationTrackedControllerHMD = (NavigationTrackedControllerHMD)navigation;
                // Always adds a fresh selector and replaces any TargetSelector the prefab carried,
                // so the null check after the branches never adds one for HMD.
                TargetSelector targetSelector = viewingSetup.gameObject.AddComponent<TargetSelector>();
                targetSelector.rayLength = 25;
                targetSelector.parabolaVelocity = 10f;
                targetSelector.parabolaSamplingTimeStep = 0.05f;
                targetSelector.parabolaMaxSegmentCount = 35;
                navigationTrackedControllerHMD.targetSelector = targetSelector;

                navigationTrackedControllerHMD.rightInputAdapter = OVRExtensions.FindChildRecursive(viewingSetup.GetControllerOrigin(0).transform, "PointerProxyRight").gameObject.AddComponent<InputAdapterHMDController>();
                navigationTrackedControllerHMD.rightInputAdapter.controllerType = InputAdapterHMDController.ControllerType.RIGHT;

                navigationTrackedControllerHMD.leftInputAdapter = OVRExtensions.FindChildRecursive(viewingSetup.GetControllerOrigin(1).transform, "PointerProxyLeft").gameObject.AddComponent<InputAdapterHMDController>();
                navigationTrackedControllerHMD.leftInputAdapter.controllerType = InputAdapterHMDController.ControllerType.LEFT;

                navigationTrackedControllerHMD.translationDirectionReference = NavigationTrackedControllerHMD.TranslationDirectionReference.RIGHT;
                navigationTrackedControllerHMD.gameObject.AddComponent<NavigationTrackedControllerHMDInputAssignment>();
            }
            // navigation for the PluraView setup
            else if (navigationSetupType == PLURAVIEW)
            {
                // PLURAVIEW is handled only here; InitNavigationTechniques logs it as not
                // implemented.
                GameObject go = Instantiate(PluraViewNavigationSetup.prefab);
                localNavigationPlatform = go.GetComponent<NavigationPlatform>();
                navigation = go.GetComponent<NavigationPluraView>();
            }
            else
            {
                Debug.Log("Navigation type " + navigationSetupType + " not implemented");
                // Returning here skips registration and Init, and localNavigationPlatform keeps
                // its previous value.
                return;
            }

            // A prefab may ship its own selector; one is added to the viewing setup only when none
            // is assigned.
            if (navigation.targetSelector == null)
            {
                navigation.targetSelector = viewingSetup.gameObject.AddComponent<TargetSelector>();
            }
            navigation.cameraGO = viewingSetup.GetCameraGO(0);



            // Set after instantiation, so any camera reference saved in the prefab is replaced by
            // the viewing setup's first camera.
            localNavigationPlatform.mainCamera = viewingSetup.GetCameraGO(0);
            viewingSetup.RegisterNavigationPlatform(localNavigationPlatform);

            // Init runs last, after the platform is registered, which matches the order on the
            // code path.
            navigation.Init();
        }

        /// <summary>
        /// Returns the navigation platform.
        /// </summary>
        /// <returns>The navigation platform.</returns>
        public NavigationPlatform GetNavigationPlatform()
        {
            return localNavigationPlatform;
        }

        /// <summary>
        /// Needs a prior InitNavigationSetup. GetComponent with the base type finds whichever
        /// technique subclass is attached, and nothing is registered when the platform has none, as
        /// with an unknown type on the code path. The added listener copies each new value into
        /// that technique's uiElementIntersectedFlag.
        /// </summary>
        public void RegisterUIElementIntersectedFlagHasChangedEvent(UnityEvent<bool> uiElementIntersectedFlagHasChangedEvent)
        {
            NavigationBaseClass navigationBaseClass = localNavigationPlatform.GetComponent<NavigationBaseClass>();
            if (navigationBaseClass != null)
            {
                navigationBaseClass.RegisterUIElementIntersectedFlagHasChangedEvent(uiElementIntersectedFlagHasChangedEvent);
            }
        }

        /// <summary>
        /// Forwards the same way as the method above, but the listener mirrors each value into the
        /// technique's inputFieldSelectedFlag.
        /// </summary>
        public void RegisterInputFieldSelectedStateHasChangedEvent(UnityEvent<bool> inputFieldSelectedStateHasChangedEvent)
        {
            NavigationBaseClass navigationBaseClass = localNavigationPlatform.GetComponent<NavigationBaseClass>();
            if (navigationBaseClass != null)
            {
                navigationBaseClass.RegisterInputFieldSelectedStateHasChangedEvent(inputFieldSelectedStateHasChangedEvent);
            }
        }
    }
}
