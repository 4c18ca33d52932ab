/*
 * A singleton that drives keyframed camera-path playback through the CameraMovementController on
 * the same object. It handles input actions, speed, saving and loading paths per scene as JSON,
 * and syncing a headset user's navigation platform to the animated camera. Awake claims the
 * singleton and hooks the controller's events. Start resolves the input actions and calls
 * InitCameraMovement, which tracks the cache path and scene changes and, on headsets, binds the
 * local user's camera. Each scene change saves the old path, clears the controller and loads the
 * new scene's file. During playback, each brain update moves the platform to follow the camera and
 * snaps the camera back to its start pose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.CameraExtensions
{


public class CameraExtensionsManager : MonoBehaviour
{
    public static CameraExtensionsManager instance;
    private CameraMovementController camController = null;
    /// <summary>
    /// Paths by ID. Loading from file stores the path under "local"; a scene change clears the
    /// dictionary.
    /// </summary>
    private Dictionary<string, CameraPath> cameraPathsDict = new Dictionary<string, CameraPath>();

    private GameObject cameraObj;
    private GameObject navPlatformGO;
    /// <summary>
    /// Both are captured in StartCameraController and later read by
    /// SyncNavigationPlatformWithCameraAnimation.
    /// </summary>
    private Vector3 initialCameraLocalPos;
    private Vector3 initialCameraOffsetPos;

    public UnityEvent<bool> editActiveChanged = new UnityEvent<bool>();
    private bool editActive = false;

    [SerializeField]
    private float defaultSpeed = 0.2f;

    // this variable is used to allow or disallow input for the camera extension manager.
    // For example, when an inputfield in an RUI is selected, disable input for example to type wasd without moving the camera
    private bool inputAllowed = true;

    // input actions, get loaded in startActions() from inputActionsAsset
    InputAction saveCamKeyframe;
    InputAction startAnimation;     // start/pause
    InputAction stopAnimation;      // stop
    InputAction slowDown;           // slower
    InputAction speedUp;            // faster
    InputAction nextKeyframe;       // -> next (while camera is playing)
    InputAction prevKeyframe;       // <- previous frame (while camera is playing)

    // animation controlls (use these or input actions)
    public UnityEvent transitionDoneEvent = new UnityEvent();       // called when a transition done (reached last keyframe). Can be used to trigger scene transitions

    private string diskSavePath;
    private string sceneFileName;

    [SerializeField]
    private float speedChange = 0;    // increment/decrement when pressing speedUp/slowDown

    // callback for end reached (only set when in discrete transition)
    private Action endReachedCallback;

      
    void Awake()
    {
        // singleton implementation
        if (instance != null && instance != this)
        {
            // Only this component is destroyed, not its GameObject.
            Destroy(this);
            return;
        }
        else
        {
            instance = this; 
        }


        camController = GetComponent<CameraMovementController>();
        // Requires a CameraMovementController on the same GameObject.
        camController.SetSpeed(defaultSpeed);

        camController.endReached.AddListener(this.OnEndReached);
        camController.loopReached.AddListener(this.OnLoopReached);
        camController.brainUpdated.AddListener(this.SyncNavigationPlatformWithCameraAnimation);
    }


    void Start()
    {
        saveCamKeyframe = ApplicationManager.instance.ixsaraIA.FindAction("SaveCameraKeyframe");
        startAnimation = ApplicationManager.instance.ixsaraIA.FindAction("StartCameraAnimation");
        stopAnimation = ApplicationManager.instance.ixsaraIA.FindAction("StopCameraAnimation");
        slowDown = ApplicationManager.instance.ixsaraIA.FindAction("CameraAnimationSlowDown");
        speedUp = ApplicationManager.instance.ixsaraIA.FindAction("CameraAnimationSpeedUp");
        nextKeyframe = ApplicationManager.instance.ixsaraIA.FindAction("CameraAnimationNextFrame");
        prevKeyframe = ApplicationManager.instance.ixsaraIA.FindAction("CameraAnimationPrevFrame");

        ApplicationManager.instance.inputFieldSelectedEvent.AddListener((selected) =>
        {
            // Selecting an input field blocks all shortcuts until it is deselected.
            inputAllowed = !selected;
        });
        InitCameraMovement();
  

    }

    void Update()
    {        
        HandleInput();
    }


    private void SyncNavigationPlatformWithCameraAnimation()
    {
        if (!camController.GetMovemetActive())
            return;

        // convert relative frame
        Matrix4x4 relToNav = cameraObj.transform.localToWorldMatrix * Matrix4x4.Translate(initialCameraOffsetPos * -1);
        // Multiplying the camera's world matrix by a translation of the negated start offset gives
        // the pose the platform needs to keep the camera at its original offset. Only the x
        // component of lossyScale is used, so the platform's scale stays uniform.
        navPlatformGO.transform.localPosition = relToNav.GetPosition();
        navPlatformGO.transform.localRotation = relToNav.rotation;
        navPlatformGO.transform.localScale = new Vector3(relToNav.lossyScale.x, relToNav.lossyScale.x, relToNav.lossyScale.x);

        // reset relative frame
        cameraObj.transform.localPosition = initialCameraLocalPos;
        // Returning the camera to its start local pose keeps the accumulated motion in the
        // platform, so the next update starts from the same relative frame.
        cameraObj.transform.localRotation = Quaternion.identity;
        cameraObj.transform.localScale = Vector3.one;
    }


    void HandleInput()
    {
        if (!inputAllowed)
            return;
            
        // Keyframes can be recorded only in edit mode.
        if (saveCamKeyframe.WasPressedThisFrame() && editActive)
        {
            camController.GenerateKeyframe();
        }

        // start or pause the animation
        if (startAnimation.WasPressedThisFrame())
        {
            // A single action toggles between starting and pausing.
            if (!camController.IsStarted()) // if is not started
                StartCameraController();
            else
                camController.PauseMovement();
        }

        // stop the movement
        if (stopAnimation.WasPressedThisFrame())
        {
            ResetCameraController();            
        }

        // speed control
        if (slowDown.WasPressedThisFrame())
        {            
            camController.SetSpeed(camController.GetSpeed() - speedChange);
        }
        if (speedUp.WasPressedThisFrame())
        {            
            camController.SetSpeed(camController.GetSpeed() + speedChange);
        }

        // next prev frame controll
        if (nextKeyframe.WasPressedThisFrame() && !speedUp.WasPressedThisFrame())
        {
            NextKeyframe();
        }
        if (prevKeyframe.WasPressedThisFrame() && !slowDown.WasPressedThisFrame())
        {            
            PrevKeyframe();
        }
    }




    public void SetEditActive(bool active)
    {
        editActive = active;
        editActiveChanged.Invoke(editActive);
    }
    
    public bool GetEditActive()
    {
        return editActive;
    }

    public void InitCameraMovement()
    {
        // Removing the listener before adding it keeps repeated calls from registering it twice.
        // The current path is applied at once.
        DataCacheManager.instance.diskCachePathChangedEvent.RemoveListener(OnDiskCachePathChanged);
        DataCacheManager.instance.diskCachePathChangedEvent.AddListener(OnDiskCachePathChanged);
        OnDiskCachePathChanged(DataCacheManager.instance.diskCachePath);

        SceneManager.instance.sceneInitDoneEvent.RemoveListener(OnSceneChangedEvent);
        SceneManager.instance.sceneInitDoneEvent.AddListener(OnSceneChangedEvent);

        // Camera and platform are only set for headsets; on other setups they stay null and
        // playback does not start and its end callback runs at once.
        if (ViewingSetupManager.instance.GetViewingSetup().screenType == ViewingSetup.ScreenType.HEADSET)
        {
            cameraObj = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(0);
            navPlatformGO = UserManager.instance.GetLocalUser().GetviewingSetupPlatformGO();

            // On non-headset setups cameraObj and navPlatformGO keep their previous values (null
            // if never set), so the controller is not given a camera here.
            camController.InitCameraMovement(cameraObj);
        }

    }


    

    public void SetSpeed(float newSpeed)
    {
        camController.SetSpeed(newSpeed);
    }

    public float GetSpeed()
    {
        return camController.GetSpeed();
    }
    public void ResetSpeed()
    {
        camController.SetSpeed(defaultSpeed);
    }


    public void SetTime(float time)
    {
        if (time <= 0)
            return;

        // Speed is in keyframes per second. For example, 5 keyframes over 8 s gives (5-1)/8 = 0.5.
        // A zero or negative time is ignored.
        float speed = (camController.GetKeyframeCount()-1) / time;

        SetSpeed(speed);
    }

    public float GetTime()
    {
        // This is the inverse of SetTime: 4/0.5 = 8 s. With speed 0 the float division yields
        // Infinity, or NaN with a single keyframe.
        return (camController.GetKeyframeCount()-1) / GetSpeed();
    }





    public CameraMovementController GetMovementController()
    {
        return this.camController;
    }

    private void OnDiskCachePathChanged(string diskCachePath)
    {
        // Paths are saved as cameraPaths/<sceneID>.json under the cache directory.
        diskSavePath = Path.Combine(diskCachePath, "cameraPaths/");
    }
    

    private void OnEndReached()
    {     
        // The callback must run before ResetCameraController, because the reset clears it. It
        // fires only once.
        if (endReachedCallback != null)
        {
            endReachedCallback();
            endReachedCallback = null;
        }
        ResetCameraController();
        transitionDoneEvent.Invoke();
    }

    private void OnLoopReached()
    {
        // Reaching a loop signals the transition but leaves playback running.
        transitionDoneEvent.Invoke();
    }

    public void RemoveEndreachedCallback()
    {
        endReachedCallback = null;
    }


    void OnSceneChangedEvent()
    {
        // to save the current scene
        SaveCameraPathToFile();

        ResetCameraController();


        // The clearing here and the sceneFileName update below come after the save above, so the
        // outgoing path is written under the previous scene's ID.
        ClearCameraPath();
        cameraPathsDict.Clear();

        // get name of scene and set it as filename
        sceneFileName = SceneManager.instance.GetActiveSceneID();
        camController.SetName(SceneManager.instance.GetActiveSceneDescription().sceneName);
        
        

        // load from file escape at first if something is not found
        if (!LoadCameraPathFromFile())
        {
            // With no saved file, a new empty path is created and selected.
            camController.AddNewEmptyPath();
            camController.SelectPath(0);
        }

        // reload default speed from cam controller
        defaultSpeed = camController.GetSpeed();

    }

    public void ResetCameraController()
    {
        RemoveEndreachedCallback();
        // The sync runs before the controller is disabled and ended, so it can still move the
        // platform.
        SyncNavigationPlatformWithCameraAnimation();
        camController.EnableMovementController(false);
        camController.EndMovement();
    }


    public void StartCameraController(Action callback = null)
    {
        // Without a headset camera and platform, playback does not start and the callback runs at
        // once.
        if (navPlatformGO == null || cameraObj == null)
        {
            callback?.Invoke();
            return;
        }

        // Records the camera's pose relative to the platform. Sync uses its offset position.
        Matrix4x4 relToNav = navPlatformGO.transform.worldToLocalMatrix * cameraObj.transform.localToWorldMatrix;
        initialCameraOffsetPos = relToNav.GetPosition();
        initialCameraLocalPos = cameraObj.transform.localPosition;


        camController.EnableMovementController(true);
        camController.StartMovement();

        camController.SetNearPlaneClip(UserManager.instance.GetLocalUser().GetViewingSetup().GetNearClip());
        camController.SetFarPlaneClip(UserManager.instance.GetLocalUser().GetViewingSetup().GetFarClip());

        // A null callback leaves any earlier callback in place.
        if (callback != null)
        {
            // over-ride callback during movement            
            endReachedCallback = callback;
        }

    }   


    public void ClearCameraPath()
    {        
        camController.DeleteAllPaths();        
    }

    public void DeleteAllKeyframes()
    {
        // Playback is reset before the keyframes are removed.
        ResetCameraController();

        camController.ClearKeyframes();
    }


    public void NextKeyframe()
    {
           

        camController.JumpToNextkeyframe();

        // Stepping while stopped enables the controller in a paused state, so the jump takes
        // effect without starting playback.
        if (!camController.IsStarted())
        {
            camController.EnableMovementController(true);
            camController.PauseMovement();
        }        
    }

    public void PrevKeyframe()
    {


        // substract y so that jumping to previous recalculates the path curve
        camController.JumpToPrevKeyframe(0.1f);


        if (!camController.IsStarted())
        {
            camController.EnableMovementController(true);
            camController.PauseMovement();
        }
    }





    public void SaveCameraPathToFile()
    {
        // Nothing is written outside edit mode, or while the cache path or scene ID is unset. The
        // directory is created when needed.
        if (!editActive)
            return;

        if (string.IsNullOrEmpty(diskSavePath) || string.IsNullOrEmpty(sceneFileName))
            return;

        if (!Directory.Exists(diskSavePath))
        {
            Directory.CreateDirectory(diskSavePath);
        }

        string path = Path.Combine(diskSavePath, sceneFileName);

        if (!String.IsNullOrEmpty(camController.ToJson()))
        {
            File.WriteAllText(path + ".json", camController.ToJson());
        }
    }


    private bool LoadCameraPathFromFile()
    {
        if (string.IsNullOrEmpty(diskSavePath) || string.IsNullOrEmpty(sceneFileName))
            return false;

        string path = Path.Combine(diskSavePath, sceneFileName);
        path += ".json";

        // The parsed path is added under "local" and then made active. The key is not overwritten
        // if it already exists.
        if (File.Exists(path))
        {
            CameraPath loadedData = camController.FromJson(File.ReadAllText(path));
            AddCameraPath("local", loadedData);
            SetCameraPath("local");

            return true;
        }
        return false;
    }

    public void SetCameraPath(string id)
    {
        // Unknown IDs are ignored. Otherwise existing paths are deleted before the stored one is
        // set and its first path selected.
        if (!cameraPathsDict.ContainsKey(id))
            return;

        ClearCameraPath();
        camController.SetCameraPath(cameraPathsDict[id]);
        camController.SelectPath(0);   
            
    }


    public void AddCameraPath(string id, CameraPath cameraPath)
    {
        // Duplicate IDs are ignored; UpdateCameraPath is the only way to replace an existing
        // entry.
        if (cameraPathsDict.ContainsKey(id))
            return;

        cameraPathsDict.Add(id, cameraPath);
    }

    public void UpdateCameraPath(string id, CameraPath cameraPath)
    {
        if (cameraPathsDict.ContainsKey(id))
            cameraPathsDict[id] = cameraPath;
    }

    public Dictionary<string, CameraPath> GetCameraPathsDict()
    {
        // Returns the live dictionary, so caller edits affect this manager.
        return cameraPathsDict;
    }    

   
    
}


}
