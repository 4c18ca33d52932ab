using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Navigation;
using LayerControl;

namespace IxsaRa.ViewingSetupModule
{
    /// <summary>
    /// Viewing rig for one device: owns the camera list, clip planes, field of view and sky
    /// background, and watches head pose and scale each LateUpdate. Most setters assume
    /// RegisterNavigationPlatform ran first.
    /// </summary>
    public class ViewingSetup : MonoBehaviour
    {

        //devices

        public enum DeviceType
        {
            DESKTOP,
            STEREO_PROJECTION,
            MOBILE,
            QUEST,
            VIVE,
            VISIONPRO,
            WEBGL,
            AUTOMOTIVEDISPLAY,
            CONTROLLER,
            FeelIt,
            FleetingImmersive,
            HEADSET_DUAL_MOVING_SINGLE_STEREO,
            META_QUEST_BROWSER,
            UNKNOWN,
            YOUR_PLATFORM_HERE,
            HMD_WEB_BROWSER,
            ROOM_SETUP,
            VUPLEX_2D,
            VUPLEX_CYLINDRICAL,
            VUPLEX_SPHERICAL,
            Window,
            HMD_Cardboard,
            Mono,
            PBD,
            TangibleDisplayPhysical,
            MobileHMD,
            MobileDevice,
            ONYX,
            ONYX_MIRROR,
            ONYX_EXTERNAL_INPUT,
            vrBrowser,
            arBrowser,
            Desktop = DESKTOP,
            Quest = QUEST,
            WebGL = WEBGL,
            Mobile = MOBILE,
            COMPUTER = DESKTOP,
            STANDALONE = DESKTOP,
            DesktopClient = DESKTOP,
            Flystick = FLYSTICK,
            HMD_Controller = HMD_CONTROLLER,
            HMD_Hand = HMD_HAND,
            HMD_Standalone = HMD_STANDALONE,
            OCULUS = Oculus,
            desktopViewer = DESKTOP,
            powerwallViewer = STEREO_PROJECTION,
            HMDHand = HMD_HAND,
            DesktopMouse = DESKTOP,
            DesktopPC = DESKTOP,
            WORKSTATION = DESKTOP,
            Android = MOBILE,
            Tablet = MOBILE,
            Mobiles = MOBILE,
            MobileClient = MOBILE,
            MOBILE_HANDHELD = MOBILE,
            MOBILE_TERMINAL = MOBILE,
            HMD_ASSISTED_MOBILE = MOBILE,
            DesktopTouch = MOBILE,
            HMD = QUEST,
            HMDStereo = QUEST,
            XR_HMD = QUEST,
            HMD_STANDALONE = QUEST,
            META_QUEST = QUEST,
            MetaQuest3 = QUEST,
            OculusQuest = QUEST,
            Oculus = QUEST,
            HMD_OCULUS_XR = QUEST,
            HMD_CONTROLLER = QUEST,
            HMD_CONTROLLER_AND_HAND = QUEST,
            HMD_STANDING = QUEST,
            GENERIC_VR_GLASSES = VIVE,
            HMD_TETHERED = VIVE,
            SteamVRHMD = VIVE,
            SteamVROpenXR = VIVE,
            HMD_OPEN_XR = VIVE,
            HMD_WaveVR_XR = VIVE,
            HMD_SEATED = VIVE,
            HMD_SEATED_SINGLE_ONLY = VIVE,
            PASSTHROUGH = VISIONPRO,
            HoloLens = VISIONPRO,
            XR_HMD_HandTracking = VISIONPRO,
            HMD_HAND = VISIONPRO,
            LEAP_HAND = VISIONPRO,
            Stereo = STEREO_PROJECTION,
            CAVE = STEREO_PROJECTION,
            Enclosure = STEREO_PROJECTION,
            DisplayWall = STEREO_PROJECTION,
            FLYSTICK = STEREO_PROJECTION,
            FLYSTICKS = STEREO_PROJECTION,
            CAVE_WAND = STEREO_PROJECTION,
            CAVE_STEREO_GLASSES_WAND = STEREO_PROJECTION
        }

        public enum ScreenType
        {
            flatScreen,
            deepScreen,
            HEADSET = deepScreen,
            FLAT = flatScreen
        }

        //api components

        public List<GameObject> cameras = new List<GameObject>();
        
        // link to the transformation which includes tracking space offset
        public List<GameObject> controllersOriginList = new List<GameObject>();

        // link to the controller model gameobject
        public List<GameObject> interactionOriginList = new List<GameObject>();
        public GameObject baseGO;
        public GameObject headGO;
        

        //public objects, as parameters for the user
        [Tooltip("FPS Measure Period [sec]"), Range(0.1f, 5f)] public float fpsMeasurePeriod = 0.5f;
        public float fov = 60f;

        public ScreenType screenType;
        public DeviceType deviceType;

        //private parameters
        private GameObject navigationPlatformGO;
        /// <summary>
        /// Starts at 1 so a rig already scaled differently raises scaleChangedEvent on its first
        /// LateUpdate.
        /// </summary>
        private float previousScale = 1f;
        private Matrix4x4 localCameraMatrix;
        /// <summary>
        /// Head pose from the last frame; starting at identity makes the first deep screen frame
        /// compare against the origin.
        /// </summary>
        private Matrix4x4 headMatLF = Matrix4x4.identity;

        private bool registeredInTrackingSpaceFlag = false;
        /// <summary>
        /// Unscaled far clip value; the cameras get it multiplied by the navigation platform's x
        /// scale.
        /// </summary>
        private float farClip = 500f;
        /// <summary>
        /// Unscaled near clip value, kept so a scale change can reapply it.
        /// </summary>
        private float nearClip = 0.1f;

        private Material defaultSkyboxMaterial;
        private Dictionary<string, Material> skyboxMaterialDict = new Dictionary<string, Material>();

        /// <summary>
        /// Saved so clear flags can be reapplied after calls made with saveValueForReapply false.
        /// </summary>
        private CameraClearFlags clearFlagsSav = CameraClearFlags.Skybox;
        /// <summary>
        /// Saved background color, kept for the same reapply purpose as clearFlagsSav.
        /// </summary>
        private Color backgroundColorSav = new Color(0.2f, 0.2f, 0.2f, 1f);

        //events
        public UnityEvent<bool> headTransformChangedEvent = new UnityEvent<bool>();
        public UnityEvent scaleChangedEvent = new UnityEvent();
        public UnityEvent<bool> registeredInTrackingSpaceFlagChangedEvent = new UnityEvent<bool>();

        public UnityEvent<float> nearPlaneValueHasChangedEvent = new UnityEvent<float>();
        public UnityEvent<float> farPlaneValueHasChangedEvent = new UnityEvent<float>();

        protected virtual void Awake()
        {
            // Returns null if the resource is absent, and SetSkymapDefault then only logs.
            defaultSkyboxMaterial = Resources.Load<Material>("Skybox/Skybox");

            //load saved fov for flatscreen
            if (screenType == ScreenType.flatScreen && PlayerPrefs.HasKey("FoV"))
            {
                // Restores the field of view stored by SetFoV; this also writes it back to
                // PlayerPrefs and needs camera 0 to exist already.
                SetFoV(PlayerPrefs.GetFloat("FoV"));
            }          
        }

        // Update is called once per frame
        protected virtual void Update()
        {

        }

        protected virtual void LateUpdate()
        {
            // Head change is checked before scale, so listeners see the pose of this frame first.
            CheckForCameraMatrixChanges();

            CheckForScaleChanges();
        }

        private void CheckForScaleChanges()
        {
            // Only the x component is compared, so uniform scaling is assumed; a change in y or z
            // alone raises no event.
            if (transform.lossyScale.x != previousScale)
            {
                previousScale = transform.lossyScale.x;
                scaleChangedEvent.Invoke();
            }

        }

        public void AddController(GameObject controller)
        {
            if (!controllersOriginList.Contains(controller))
            {
                controllersOriginList.Add(controller);
            }
        }

        public GameObject GetCameraGO(int id = 0)
        {
            // Negative ids pass this test and make the indexer throw.
            if (cameras.Count!=0 && id < cameras.Count)
            {
                return cameras[id];
            }
            return null;
        }

        public GameObject GetInteractionOrigin(int id)
        {
            if (interactionOriginList.Count != 0 && id < interactionOriginList.Count)
            {
                return interactionOriginList[id];
            }
            return null;
        }

        public GameObject GetControllerOrigin(int id)
        {
            if (controllersOriginList.Count != 0 && id < controllersOriginList.Count)
            {
                return controllersOriginList[id];
            }
            return null;
        }

        public GameObject GetBaseGO()
        {
            return baseGO;
        }


        /// <summary>
        /// set clear flags for all cameras in viewing setup
        /// </summary>
        public void SetCameraClearFlags(CameraClearFlags clearFlags, bool saveValueForReapply = true)
        {
            if (saveValueForReapply)
            {
                clearFlagsSav = clearFlags;
            }

            // Goes through the BackgroundController singleton, so it affects all cameras it
            // controls, not only this rig's.
            BackgroundController.Instance.SetClearFlags(clearFlags);
        }

        public void SetSkymapDefault()
        {
            SetSkymap(defaultSkyboxMaterial);
        }


        //load from skyboxMaterialDict if texture exists
        public bool SetSkymap(string textureName)
        {
            // Names are exact, case sensitive keys; an unknown name changes nothing and returns
            // false.
            if (skyboxMaterialDict.ContainsKey(textureName))
            {
                SetSkymap(skyboxMaterialDict[textureName]);
                return true;
            }
            return false;
        }


        //creates skyboxmaterial for tex and saves it in the skyboxMaterialDict
        //NOTE: Might result in performance issues if textures get to large and number of textures gets too high!
        public void SetSkymap(string textureName, Texture2D tex, float yawAngle = 0f)
        {
            // A name already used keeps its first texture and yaw; a new tex or yawAngle under
            // that name is ignored.
            if (!skyboxMaterialDict.ContainsKey(textureName))
            {
                // Every new name makes a new material that stays in the dictionary until
                // ClearSkymapDict destroys it.
                Material mat = new Material(Shader.Find("Skybox/Panoramic"));
                mat.name = "CustomSkymap";
                mat.SetTexture("_MainTex", tex);
                mat.SetFloat("_Rotation", yawAngle);
                skyboxMaterialDict.Add(textureName, mat);
            }

            if (skyboxMaterialDict.ContainsKey(textureName))
            {
                SetSkymap(skyboxMaterialDict[textureName]);
            }

        }

        private void SetSkymap(Material mat)
        {
            if (mat == null)
            {
                Debug.Log("skybox material not found");
                return;
            }

            BackgroundController.Instance.SetSkyboxMaterial(mat);
        }

        /// <summary>
        /// clear the dictionary of loaded skymaps
        /// </summary>
        public void ClearSkymapDict()
        {
            foreach (string key in skyboxMaterialDict.Keys)
            {
                // The second argument allows destroying assets too, so any material stored here
                // must not be needed elsewhere afterwards.
                DestroyImmediate(skyboxMaterialDict[key], true);
            }
            skyboxMaterialDict.Clear();
        }

        public void SetBackgroundColor(Color color, bool saveValueForReapply = true)
        {
            if (saveValueForReapply)
            {
                backgroundColorSav = color;
            }

            BackgroundController.Instance.SetBackgroundColor(color);
        }


        /// <summary>
        /// FOV setting of the virtual camera. Only works on flatScreen devices
        /// </summary>
        public float GetFoV()
        {
            return fov;
        }

        public void SetFoV(float value)
        {
            // Deep screen rigs ignore the call, and the stored fov field stays unchanged.
            if (screenType == ScreenType.flatScreen)
            {
                fov = value;
                // Stored so Awake can restore it on the next start.
                PlayerPrefs.SetFloat("FoV", value);
                // Throws if the camera list is empty or camera 0 has no Camera component.
                GetCameraGO(0).GetComponent<Camera>().fieldOfView = value;
            }
        }

        private void OnNavScaleChangedEvent(float navScale)
        {
            // Reapplies the stored unscaled values so the planes follow the new navigation scale.
            UpdateNearClipPlane(nearClip);
            UpdateFarClipPlane(farClip);
        }



        /// <summary>
        /// Set Near Clipping Plane:
        /// Makes sure that objects close to the virtual viewpoint do not block the interaction widgets.
        /// Near clipping significantly improves stereoscopic depth separation between the content and the background.
        /// Larger values of the near clipping plane ensure stereoscopic depth separation, but objects near the viewpoint get cut off.
        /// Smaller values of the near clipping plane lead to correct object rendering close to the viewpoint, but worse stereoscopic depth separation.
        /// Thus, this value should be set as high as possible.
        /// NOTE: For deep screen setups it is recommended to use the HMD mode for the NPRIxsaRa plugin with its separate optimized disparity engine. 
        /// In exceptional cases, e.g., in case of use with glasses, it might be useful to improve depth separation further by using near clipping planes.
        /// </summary>
        public void SetNearClip(float value)
        {
            nearClip = value;
            UpdateNearClipPlane(nearClip);
        }

        private void UpdateNearClipPlane(float value)
        {
            // Listeners get the unscaled value; only the cameras get the scaled one.
            nearPlaneValueHasChangedEvent.Invoke(value);
            // Example: near 0.1 with a platform x scale of 10 gives 1.0 on the cameras. Throws if
            // no navigation platform is registered.
            value *= navigationPlatformGO.transform.localScale.x;
            foreach (GameObject cam in cameras)
            {
                cam.GetComponent<Camera>().nearClipPlane = value;
            }
        }


        //get near clipping plane
        public float GetNearClip()
        {
            return nearClip;
        }




        /// <summary>
        /// Set Far Clipping Plane:
        /// Makes sure that objects far from the virtual viewpoint are no longer rendered, which can be exploited by stereoscopic rendering in combination with the parameters 'horizontal disparity' and 'depth scale'.
        /// Decreasing the value of the far clipping plane increases the stereoscopic depth effect at no costs, as this parameter has no side effects.
        /// It is recommended to set the far clipping plane as low as possible as long as the depth effect does not cause unpleasant stereo rendering effects.
        /// </summary>
        public void SetFarClip(float value)
        {
            farClip = value;
            UpdateFarClipPlane(farClip);

        }

        //get far clipping plane
        public float GetFarClip()
        {
            return farClip;
        }


        private void UpdateFarClipPlane(float value)
        {
            // As with the near plane, the event sends the value before scaling.
            farPlaneValueHasChangedEvent.Invoke(value);
            value *= navigationPlatformGO.transform.localScale.x;

            //wouldnt make sense to have different far plane values for both eyes 
            foreach (GameObject cam in cameras)
            {
                cam.GetComponent<Camera>().farClipPlane = value;
            }
        }



        /// <summary>
        /// check for HMD head pose changes
        /// </summary>
        private void CheckForCameraMatrixChanges()
        {
            // Only deep screen setups track head pose here; flat screens never raise
            // headTransformChangedEvent.
            if (screenType == ScreenType.deepScreen)
            {
                bool extMatrixChanged = false;
                // Local pose relative to the head's parent, so moving the whole rig does not count
                // as a change.
                Matrix4x4 headMatNW = Matrix4x4.TRS(headGO.transform.localPosition, headGO.transform.localRotation, headGO.transform.localScale);

                // Any difference above zero counts, so tracking jitter raises a change too.
                if ((headMatNW.GetPosition() - headMatLF.GetPosition()).magnitude > 0)
                {
                    extMatrixChanged = true;
                }

                if (!extMatrixChanged)
                {
                    // Euler angles can jump between equal rotations such as 0 and 360, which also
                    // counts as a change.
                    if ((headMatNW.rotation.eulerAngles - headMatLF.rotation.eulerAngles).magnitude > 0)
                    {
                        extMatrixChanged = true;
                    }
                }

                if (!extMatrixChanged)
                {
                    if ((headMatNW.lossyScale - headMatLF.lossyScale).magnitude > 0)
                    {
                        extMatrixChanged = true;
                    }
                }

                // Updates localCameraMatrix every deep screen frame, whether or not the head
                // moved.
                CalcLocalCameraMatrix();

                // Raised every frame with the result, so listeners must check the flag.
                headTransformChangedEvent.Invoke(extMatrixChanged);

                // Stored after the event so listeners can still compare against the previous pose.
                headMatLF = headMatNW;
            }
        }

        /// <summary>
        /// returns local transformation by calculating position of the headGO wrt. navigationplatform 
        /// </summary>
        public Matrix4x4 CalcAndGetLocalCameraMatrix()
        {
            CalcLocalCameraMatrix();
            return localCameraMatrix;
        }

        /// <summary>
        /// returns local transformation update performed in LateUpdate()
        /// </summary>
        public Matrix4x4 GetLocalCameraMatrix()
        {
            return localCameraMatrix;
        }

        /// <summary>
        /// calculates transformation virtual to world space 
        /// </summary>
        public Matrix4x4 GetGlobalCameraMatrix(int id = 0)
        {
            GameObject cameraGO = GetCameraGO(id);
            if (cameraGO != null)
            {
                return cameraGO.transform.localToWorldMatrix;
            }
            else
            {
                return Matrix4x4.identity;
            }
        }

        /// <summary>
        /// calculates transformation virtual to the local space of the NavigationPlatform
        /// </summary>
        private void CalcLocalCameraMatrix(int id = 0)
        {
            // Always uses camera 0, whatever id is passed.
            Matrix4x4 localCameraMat = navigationPlatformGO.transform.worldToLocalMatrix * GetGlobalCameraMatrix();

            if (deviceType == DeviceType.STEREO_PROJECTION)
            {
                // Stereo projection keeps only position and a negated yaw of the camera's local
                // rotation; pitch and roll are dropped.
                localCameraMat = Matrix4x4.TRS(localCameraMat.GetPosition(), Quaternion.Euler(0f, GetCameraGO(id).transform.localRotation.eulerAngles.y * -1f, 0f), localCameraMat.lossyScale);
            }

            localCameraMatrix = localCameraMat;
        }


        public GameObject GetNavigationPlatformGO()
        {
            return navigationPlatformGO;
        }

        /// <summary>
        /// Used to indicate if this viewing setup was registered in an avaiable tracking space
        /// </summary>
        /// <param name="flag"></param>
        public void SetRegisteredInTrackingSpaceFlag(bool flag)
        {
            registeredInTrackingSpaceFlag = flag;
        }

        //use this carefully. The trackingspace registration script should handle this flag 
        public bool GetRegisteredInTrackingSpaceFlag()
        {
            return registeredInTrackingSpaceFlag;
        }

        public void RegisterNavigationPlatform(NavigationPlatform navigationPlatform)
        {
            navigationPlatformGO =  navigationPlatform.gameObject;
            // The rig becomes a child of the platform, so the platform's scale also scales the
            // rig.
            this.transform.SetParent(navigationPlatformGO.transform);
            // Registering the same platform twice adds the listener twice.
            navigationPlatform.navScaleChangedEvent.AddListener(OnNavScaleChangedEvent);
        }


        public void RegisterUserColorHasChangedEvent(Color userColor, UnityEvent<Color> userColorHasChangedEvent)
        {
            // Does nothing if no registration component sits on this same GameObject.
            var trackingSpaceRegistrationBaseClass = gameObject.GetComponent<TrackingSpaceRegistrationBaseClass>();
            if (trackingSpaceRegistrationBaseClass != null)
            {
                trackingSpaceRegistrationBaseClass.SetColor(userColor);
                trackingSpaceRegistrationBaseClass.RegisterUserColorHasChangedEvent(userColorHasChangedEvent);
            }    
        }

        //passthrough not tested yet
        public void EnablePassthroughMode(bool flag)
        {
            BackgroundController.Instance.EnablePassthrough(flag);
        }
        
    }
}
