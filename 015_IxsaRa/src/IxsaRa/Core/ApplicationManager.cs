using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using IxsaRa.ViewingSetupModule;
using Utility = IxsaRa.Utility.Utility;
using CameraRaycastInitializer = IxsaRa.Utility.CameraRaycastInitializer;
using IxsaRa.CameraRaycast;
using UnityEngine.Events;
using Debug = UnityEngine.Debug;
using IxsaRa.POI;
using IxsaRa.Utility;

namespace IxsaRa.Core
{
    public class ApplicationManager : MonoBehaviour
    {
        public enum SessionState { LOGIN, LOBBY, SCENE, NONE = LOGIN, INIT = LOGIN, IDLE = LOGIN };
        
        public static ApplicationManager instance { get; private set; }

        // ##############################
        #region IxsaRa Framework Setup
        // ##############################
        [Header("IxsaRa Modules")]
        
        public List<GameObject> startupOrder = new List<GameObject>();
        
        public Database.Database database;
        public const string APP_VERSION = "3.5.9";
        public const string IXSARA_VERSION = "3.5.9";

        public InputActionAsset ixsaraIA;
        
        private List<ViewingSetup.DeviceType> availableDevices = new List<ViewingSetup.DeviceType>();
        private IEnumerator detectAvailableDevicesCoroutine;
        #endregion
        
        // ###############
        #region Framework
        // ###############
        
        public IxsaRaStateMachine stateMachine;
        private SessionState sessionState;
        
        // ###############
        #region Events
        // ###############
        
        // IxsaRa sets and broadcasts the new session state when it is changed
        public UnityEvent<SessionState, SessionState> sessionStateChangedEvent = new UnityEvent<SessionState, SessionState>();
        
        // IxsaRa sets and broadcasts a new currently active device when it is changed
        public UnityEvent<ViewingSetup.DeviceType> selectedDeviceChangedEvent = new UnityEvent<ViewingSetup.DeviceType>();
        
        // IxsaRa sets and broadcast wheter gui should be visible or not when that is changed
        public UnityEvent<bool> guiVisibilityChangedEvent = new UnityEvent<bool>();
        
        // IxsaRa sets and broadcast wheter an ui element (not-otherwise-hidden-objects) is being intersected by the any of the raypointers
        public UnityEvent<bool> uiElementIntersectedEvent = new UnityEvent<bool>();
        
        // IxsaRa sets and broadcast wheter an input-field-type gui element is being selected by any of the raypointers
        public UnityEvent<bool> inputFieldSelectedEvent = new UnityEvent<bool>();
        
        // Subscribe to this to be notified when clipping-planes are changed
        public UnityEvent<float> farClipChangedEvent = new UnityEvent<float>();
        
        // IxsaRa broadcasts this event when the player prefs are cleared
        public UnityEvent playerPrefsClearedEvent = new UnityEvent();
        
        public UnityEvent<POI.POI> activePOIChangedEvent = new UnityEvent<POI.POI>();
        
        #endregion

        #region Changeables
        
        // stores whether the gui should be visible or not
        public bool guiVisibilityFlag = false;
        
        // stores the currently selected input field object
        private GameObject selectedInputField = null;
        
        // stores the how many ui elements are colliding with the pointer (not necessarily interactable, such as canvas collider)
        private List<GameObject> intersectedUIElements = new List<GameObject>();
        
        // stores whether an input field is being selected by any of the raypointer
        public bool uiInputFieldSelectedFlag = false;
        
        // stores whether any the raypointers on any of the ui elements (not-otherwise-hidden ui elements)
        public bool uiElementIntersectedFlag = false;
        
        // #####################################
        // ## CAMERA AND POINTER INTERACTIONS ##
        // #####################################

	    public CameraRaycastObject cameraRaycast;
	    public CameraRaycastObject depthSamplingCameraRaycast;
	    
        #endregion
        
        #region Controls

        private InputAction fullscreenToggleKeyIA;
        private InputAction guiVisibilityToggleKeyIA;
        private InputAction altKeyIA;
        #endregion
        
        #endregion
        
        private void Awake()
        {
            if (instance != null && instance != this) { Destroy(gameObject); return; }
            else { instance = this; }

            QualitySettings.vSyncCount = 1;
            DontDestroyOnLoad(gameObject);
            
            stateMachine.SwitchState("Start");// ## IXSARA STATE MACHINE ## 

            ixsaraIA = GetComponent<PlayerInput>().actions;
            ixsaraIA.FindActionMap("General").Enable();
            ixsaraIA.FindActionMap("HMD").Enable();
            ixsaraIA.FindActionMap("HandInteraction").Enable();
            
            fullscreenToggleKeyIA = ixsaraIA.FindAction("FullscreenToggleKey");
            guiVisibilityToggleKeyIA = ixsaraIA.FindAction("GuiVisibilityToggleKey");
            altKeyIA = ixsaraIA.FindAction("AltKey");
        }

        private void OnEnable()
        { 
            if (instance != this) { return; }
            StartDetectAvailableDevicesCoroutine();
            StartAllGameObjects();
        }

        private void Start()
        {
	        
        }

        private void Update()
        {
            if (!uiInputFieldSelectedFlag)
            {

                if (fullscreenToggleKeyIA.WasPressedThisFrame())
                {
                    ToggleFullScreenMode();
                }

                if (guiVisibilityToggleKeyIA.WasPressedThisFrame() && !altKeyIA.IsPressed())
                {
                    ToggleGuiVisibility();
                }
            }
	    }
	    
	    private void StartAllGameObjects()
	    {
		    foreach (GameObject tmp in startupOrder)
		    {
			    tmp.SetActive(true);
		    }
	    }
        
        public void ClearPlayerPrefs()
        {
	        PlayerPrefs.DeleteAll();
	        playerPrefsClearedEvent.Invoke();
        }

        // #################
        #region Application
        // #################
        
        public bool StartGameObject(GameObject obj)
        {
	        if (!startupOrder.Contains(obj))
	        {
		        return false;
	        }
	        
	        // starting all objects until the target object in the order!
	        foreach (GameObject tmp in startupOrder)
	        {
		        tmp.SetActive(true);
		        if (tmp == obj)
		        {
			        return true;
		        }
	        }
	        return false; // should not occur!!
        }

        /// <summary>
        /// Start Scene when Login is confirmed
        /// </summary>
        /// <param name="flag">store successful login bool for call</param>

        public void OnIsLoggedInEvent(bool flag)
        {
	        if (flag && sessionState == SessionState.LOGIN)
	        {
		        cameraRaycast = CameraRaycastInitializer.CreateCameraRaycastInstance(gameObject, 16, 16, 0.0001f, 0.01f, 100f, true);
		        cameraRaycast.GetCamera().gameObject.name += "_ForNavigation";
		        
		        depthSamplingCameraRaycast = CameraRaycastInitializer.CreateCameraRaycastInstance(gameObject, 64, 64, 0.0001f, 0.01f, 100f, true);
		        depthSamplingCameraRaycast.GetCamera().gameObject.name += "_DepthSamplerForNavigation";

		        SetSessionState(SessionState.LOBBY);
	        }
        }
		
        /// <summary>
        /// return to the login when current user is logging out
        /// </summary>
        /// <param name="flag">store successful logout bool for call</param>
		
        public void OnIsLoggedOutEvent(bool flag)
        {
	        if (flag)
	        {
		        SetSessionState(SessionState.LOGIN);
		        // Clear cached alias name if one is set
		        UserManager.instance.GetLocalUser().ClearUserAliasFromPrefs();
	        }
        }
		
        /// <summary>
        /// Switch machine state by login state
        /// </summary>
        /// <param name="sessionState">Determine login state by session state</param>
        
        public void SetSessionState(SessionState sessionState)
        {
	        string msg = string.Format("Application State: <{0}>", sessionState);
	        if (InfoDisplayManager.instance != null)
	        {
		        InfoDisplayManager.instance.Log(msg);
	        }

	        Debug.Log(msg);
	        
	        if (sessionState == SessionState.LOGIN)
	        {
		        stateMachine.SwitchState("Login");
		        ixsaraIA.FindAction("FullscreenToggleKey").Disable();
	        }
	        else if (sessionState == SessionState.LOBBY)
	        {
		        stateMachine.SwitchState("Lobby");
		        
		        // when changing from scene to lobby, clean up the scene being left
		        if (this.sessionState == SessionState.SCENE)
		        {
			        SceneManager.instance.ClearActiveScene();
			        SceneManager.instance.SetActiveSceneDescription(null);
		        }
		        ixsaraIA.FindAction("FullscreenToggleKey").Disable();
        }
	        else if (sessionState == SessionState.SCENE)
	        {
		        stateMachine.SwitchState("Scene");
		        ixsaraIA.FindAction("FullscreenToggleKey").Enable();

		        if (PlayerPrefs.HasKey("GuiVisibilityFlag"))
		        {
			        EnableGuiVisibility(PlayerPrefs.GetInt("GuiVisibilityFlag") == 1 ? true : false);
                }
	        }
	        
	        SessionState oldState = this.sessionState;
	        this.sessionState = sessionState;
	        
	        
	        sessionStateChangedEvent.Invoke(this.sessionState, oldState);
        }
		
        /// <summary>
        /// return current state about session state.
        /// </summary>
        /// <returns>current machine state</returns>
        
        public SessionState GetSessionState()
        {
	        return sessionState;
        }
        
        #endregion

        // ######################
        #region Window and Quit
        // ######################

        private void ToggleGuiVisibility()
        {
	        EnableGuiVisibility(!guiVisibilityFlag);
        }

        public void EnableGuiVisibility(bool flag)
        {
	        guiVisibilityFlag = flag;

	        guiVisibilityChangedEvent.Invoke(guiVisibilityFlag);
	        
	        PlayerPrefs.SetInt("GuiVisibilityFlag", flag ? 1 : 0);
        }

        private void ToggleFullScreenMode()
        {
	        // no fullscreen on hmd
	        if (UserManager.instance.GetLocalUser().GetDeviceType() != ViewingSetup.DeviceType.HMD)
	        {
		        EnableFullscreen(!Screen.fullScreen);
            }
        }
        

        private void EnableFullscreen(bool flag)
        {
	        if (flag)
	        {
		        Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.ExclusiveFullScreen);
		        InfoDisplayManager.instance.Log($"Fullscreen enabled <{Screen.currentResolution.width} x {Screen.currentResolution.height}>");
	        }
	        else
	        {
		        Screen.fullScreen = false;
		        InfoDisplayManager.instance.Log("Fullscreen disabled");
            }
        }

        public void QuitApplication() => Application.Quit();

        public string GetApplicationVersion()
        {
	        return APP_VERSION;
        }
        
        public string GetApplicationNameAndVersion()
        {
	        return Application.productName + " " + APP_VERSION;
        }

        public void RestartApplication()
        {
            
        }
        #endregion
        
        // ###############
        #region Devices
        // ###############

        public bool IsDeviceTypeSupported(ViewingSetup.DeviceType deviceType)
        {
	        return availableDevices.Contains(deviceType);
        }

        public void SelectDevice(ViewingSetup.DeviceType deviceType)
        {
	        UserManager.instance.GetLocalUser().SetDeviceType(deviceType);
	        selectedDeviceChangedEvent.Invoke(deviceType);
        }

        public void SelectNextDevice()
        {
	        
        }

        public void SelectPrevDevice()
        {
	        
        }
	    
	    /// <summary>
	    /// Start coroutine "DetectAvailableDevicesCoroutine"
	    /// </summary>
	    
	    private void StartDetectAvailableDevicesCoroutine()
        {
	        if (detectAvailableDevicesCoroutine != null)
	        {
		        StopCoroutine(detectAvailableDevicesCoroutine);
            }
	        detectAvailableDevicesCoroutine = DetectAvailableDevicesCoroutine();
	        StartCoroutine(detectAvailableDevicesCoroutine);
        }
	    
	    /// <summary>
	    /// Detect Available Device Coroutine: START
	    /// </summary>
	    /// <returns> DetectAvailableDevicesCoroutine </returns>
	    
	    IEnumerator DetectAvailableDevicesCoroutine()
	    {
		    while (true)
		    {
			    if (Time.frameCount > 1) // initializing the XR SDKs takes time, so this needs to be delayed by at least 1 frame 
			    {
				    DetectAvailableDevices();
				    SetSessionState(SessionState.LOGIN);
				    
				    break;
			    }
			    yield return null;
		    }
	    }
	    
	    /// <summary>
	    /// Detect Available Device
	    /// </summary>
	    
	    private void DetectAvailableDevices()
	    {
		    List<ViewingSetup.DeviceType> availableDevices = new List<ViewingSetup.DeviceType>();
		    
		    #if (UNITY_STANDALONE || UNITY_WIN || UNITY_ANDROID || UNITY_IOS)
		    Debug.Log("UNITY_STANDALONE");
		    availableDevices.Add(ViewingSetup.DeviceType.CONTROLLER);
		    #endif

		    Debug.Log("Available device count: " + availableDevices.Count.ToString());
		    
		    foreach (ViewingSetup.DeviceType tmp in availableDevices)
		    {
			    Debug.Log("available device: " + tmp.ToString());
		    }
		    
			this.availableDevices = availableDevices;
	    }

	    private void OnApplicationPause(bool pauseStatus)
	    {
	    }

	    #endregion

	    // ####################
	    #region Input Elements
	    // ####################
	    
	    #region Input Field

	    public void InputFieldSelected(GameObject go)
	    {
		    Debug.Log("InputFieldSelected: " + go?.ToString());
		    selectedInputField = go;
		    uiInputFieldSelectedFlag = true;
		    inputFieldSelectedEvent.Invoke(uiInputFieldSelectedFlag);
	    }

	    public void InputFieldDeselected(GameObject go)
	    {
		    Debug.Log("InputFieldDeselected: " + go?.ToString());
		    selectedInputField = null;
		    uiInputFieldSelectedFlag = false;
		    inputFieldSelectedEvent.Invoke(uiInputFieldSelectedFlag);
	    }
	    
	    public GameObject GetSelectedInputField()
	    {
		    return selectedInputField;
	    }
	    #endregion
	    
	    #region UI Element
	    public void PointerOnUIElementStart(GameObject go)
	    {
		    if (!intersectedUIElements.Contains(go))
		    {
			    intersectedUIElements.Add(go);
		    }
		    
		    uiElementIntersectedFlag = (intersectedUIElements.Count > 0);
			uiElementIntersectedEvent.Invoke(uiElementIntersectedFlag);
	    }

	    public void PointerOnUIElementStop(GameObject go)
	    {
		    if (intersectedUIElements.Contains(go))
		    {
			    intersectedUIElements.Remove(go);
		    }
		    
		    uiElementIntersectedFlag = (intersectedUIElements.Count > 0);
		    uiElementIntersectedEvent.Invoke(uiElementIntersectedFlag);
        }
	    #endregion
	    
	    #endregion

	    // ###########
	    #region Misc
	    // ###########

	    public void SetTargetFPS(int value)
	    {
		    if (value == 0)
		    {
			    QualitySettings.vSyncCount = 1;
			    Application.targetFrameRate = -1;
		    }
		    else
		    {
			    QualitySettings.vSyncCount = 0;
			    Application.targetFrameRate = value;
		    }
	    }

	    public void SetVSyncCount(int value)
	    {
		    QualitySettings.vSyncCount = value;
	    }

	    #endregion

	    public void RegisterActivePOIChangedEvent(UnityEvent<POI.POI> activePOIChangedEvent)
	    {
		    activePOIChangedEvent.AddListener(this.activePOIChangedEvent.Invoke);
	    }
    }
}
