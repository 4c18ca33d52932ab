/*
 * Places this menu 1.2 units in front of the first camera of the current viewing setup. This
 * happens once automatically after each enable, when head tracking reports a state above zero, and
 * again whenever the right controller's third button is pressed. Every frame it also refreshes the
 * on-demand info display with a hint about that button.
 */
using System.Collections;
using System.Collections.Generic;
using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.InputSystem;

public class MenuPlacementHMD : MonoBehaviour
{
    IEnumerator placementCoroutine = null;

    InputAction controllerRightButton3Action;
    InputAction headTrackingStateAction;
    private void Awake()
    {
        if(!gameObject.activeSelf) { return; }

        controllerRightButton3Action =  ApplicationManager.instance.ixsaraIA.FindAction("ControllerRightButton3");
        headTrackingStateAction = ApplicationManager.instance.ixsaraIA.FindAction("HeadTrackingState");
    }
    void OnEnable()
    {
        if (!gameObject.activeSelf) { return; }

        // Stops a search still running from an earlier enable, so only one coroutine places the
        // menu.
        if (placementCoroutine != null) StopCoroutine(placementCoroutine);

        placementCoroutine = PlacementCoroutine();
        StartCoroutine(placementCoroutine);
    }
    private void OnDisable()
    {
        if (placementCoroutine != null) StopCoroutine(placementCoroutine);
    }
    // Update is called once per frame
    void Update()
    {
        if (!gameObject.activeSelf) { return; }

        if (controllerRightButton3Action.WasPressedThisFrame() || controllerRightButton3Action.WasPressedThisFrame()) 
        {
            PlaceInFrontOfCamera(); 
        }

        if (InfoDisplayManager.instance.onDemandInfoDisplay != null)
        {
            // Toggling off and on before clearing and adding rebuilds the display with only the
            // hint text, every frame.
            InfoDisplayManager.instance.onDemandInfoDisplay.Enable(false, false);
            InfoDisplayManager.instance.onDemandInfoDisplay.Enable(true, false);
            InfoDisplayManager.instance.onDemandInfoDisplay.ClearEntries();
            InfoDisplayManager.instance.onDemandInfoDisplay.AddEntry("Press B or Y to place menu in front of camera");
        }
    }

    IEnumerator PlacementCoroutine()
    {
        // Polls every 0.1 seconds. The loop ends after the first placement, so later moves come
        // only from the button.
        while (true)
        {
            if (ViewingSetupManager.instance.GetViewingSetup() != null)
            {
                if (headTrackingStateAction.ReadValue<int>() > 0)
                {
                    PlaceInFrontOfCamera();
                    break;
                }
            }
            yield return new WaitForSeconds(0.1f);
        }
    }

    void PlaceInFrontOfCamera()
    {
        if (ViewingSetupManager.instance.GetViewingSetup() == null)
        {
            return;
        }
        GameObject cameraGO = ViewingSetupManager.instance.GetViewingSetup().GetCameraGO(0);

        // Only the camera's yaw is kept, so the menu stays level. Example: a camera at (0, 1.6, 0)
        // with a yaw of 90 degrees puts the menu at (1.2, 1.6, 0) with the same 90-degree yaw.
        Quaternion yAxisRotation = Quaternion.Euler(0f, cameraGO.transform.rotation.eulerAngles.y, 0f);
        this.transform.position = cameraGO.transform.position + yAxisRotation * (new Vector3(0f, 0f, 1.2f));
        this.transform.rotation = yAxisRotation;
    }
}
