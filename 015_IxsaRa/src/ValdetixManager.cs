/*
 * Handles scene-specific behaviour for the local user. It changes the camera and navigation when
 * the user enters named visibility cells, and on HMD devices it requests a horizon alignment after
 * a jump to a point of interest. Start connects handlers to the PVS runtime's cell-entry event,
 * the navigation platform's movement-state event and the POI manager's active-POI event. The POI
 * handler only sets a flag and a frame stamp, which the movement-state handler later uses.
 */
using TelneMex;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.Navigation;
using IxsaRa.PVS;
using IxsaRa.UI;
using IxsaRa.Utility;
using IxsaRa.POI;
using IxsaRa.ViewingSetupModule;
using Unity.Mathematics;
using UnityEngine.UI;
using Vuplex.WebView;
using TMPro;
using System;
using Random = UnityEngine.Random;
using UnityEngine.InputSystem;

public class ValdetixManager : MonoBehaviour
{
    public static ValdetixManager instance { get; private set; }
    NavigationPlatform navigationPlatform;
    private InputAction toggleNextPOIKeyIA;
    private InputAction togglePriorPOIKeyIA;
    IEnumerator timeoutCoroutine;
    Steering steering;
    bool requestHorizonAlignment = false;
    int jumpToPOIFrame =0;

    void Awake()
    {
        // Singleton behavior
        if (instance != null && instance != this)
        {
            // Only this component is destroyed, not its GameObject, so the first instance stays
            // registered.
            Destroy(this);
            return;
        }
        instance = this;
    }

    void Start()
    {
        navigationPlatform = UserManager.instance.GetLocalUser().GetNavigationPlatform();

        steering = navigationPlatform.GetComponentInChildren<Steering>();
        GameObject cam = UserManager.instance.GetLocalUser().GetViewingSetup().GetCameraGO(id: 0);
        Camera camComp = cam.GetComponent<Camera>();
        // Clears the NavigationObstacles layer bit, so objects on that layer are not drawn by this
        // camera.
        camComp.cullingMask &= ~(1 << LayerMask.NameToLayer("NavigationObstacles"));
        GameObject commonCameraCollisionResponse = (GameObject)Resources.Load("CameraCollisionResponse", typeof(GameObject));
        // The prefab is created as a child of the camera so that it moves with the camera.
        GameObject.Instantiate(commonCameraCollisionResponse, cam.transform);

        NexusLoaderManager.instance.pvsRuntime.onEnterCell.AddListener(OnEnterPVSCellEvent);
        navigationPlatform.navTransformMovementStateChangedEvent.AddListener(OnNavTransformMovementStateChangedEvent);

        // Records the frame of the jump. The alignment itself waits for the movement-state
        // handler.
        POIManager.instance.activePOIChangedEvent.AddListener((POI poi) => { requestHorizonAlignment = true; jumpToPOIFrame = UnityEngine.Time.frameCount; });
        
    }

    void OnDestroy()
    {
        // Reset default fixed time step
        UnityEngine.Time.fixedDeltaTime = 0.02f;
        NexusLoaderManager.instance.pvsRuntime.onEnterCell.RemoveListener(OnEnterPVSCellEvent);
        navigationPlatform.navTransformMovementStateChangedEvent.RemoveListener(OnNavTransformMovementStateChangedEvent);
    }

    void Update()
    {
 
    }

    void OnEnterPVSCellEvent(PVSRuntime.PVSConfig.PVSCell cell)
    {
        // Outside shows a skybox, turns the entrance arrows on and speeds steering to 3 and 35.
        // The two inner cells use a dark solid background, hide the arrows and slow steering to
        // 1.5 and 25. Any other cell name changes nothing.
        if(cell.name == "Outside")
        {

            ViewingSetup viewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();
            viewingSetup.SetCameraClearFlags(CameraClearFlags.Skybox);
            viewingSetup.SetSkymapDefault();

            Utility.FindRecursive(gameObject, "ChurchEntrance1Arrow").SetActive(true);
            Utility.FindRecursive(gameObject, "ChurchEntrance2Arrow").SetActive(true);
            Utility.FindRecursive(gameObject, "ChurchEntrance3Arrow").SetActive(true);

            if (steering != null)
            {
                steering.transVel = 3.0f;
                steering.rotVel = 35f;
            }
        }
        else if(cell.name == "01InsideGrabkammmer" || cell.name == "02AroundGrabkirche")
        {
            ViewingSetup viewingSetup =  UserManager.instance.GetLocalUser().GetViewingSetup();
            viewingSetup.SetCameraClearFlags(CameraClearFlags.SolidColor);
            viewingSetup.SetBackgroundColor(new Color(0.1f, 0.1f, 0.1f));

            Utility.FindRecursive(gameObject, "ChurchEntrance1Arrow").SetActive(false);
            Utility.FindRecursive(gameObject, "ChurchEntrance2Arrow").SetActive(false);
            Utility.FindRecursive(gameObject, "ChurchEntrance3Arrow").SetActive(false);
            if (steering != null)
            {
                steering.transVel = 1.5f;
                steering.rotVel = 25f;
            }
        }
	}

    void OnNavTransformMovementStateChangedEvent(bool flag)
    {
       
            if (UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.HMD ||
                UserManager.instance.GetLocalUser().GetDeviceType() == ViewingSetup.DeviceType.MobileHMD)
            {
                // Fires only when the flag is true, a jump is pending, and more than 80 frames
                // have passed since it; e.g. after a jump at frame 1000 the first eligible frame
                // is 1081. Otherwise the request stays pending.
                if (flag && requestHorizonAlignment && UnityEngine.Time.frameCount > jumpToPOIFrame + 80)
                {
                    navigationPlatform.GetComponent<Steering>().TriggerHorizontalAlignment(NavigationPlatform.TransitionType.LINEAR);
                    requestHorizonAlignment = false;
                }
            }
        
    }
}
