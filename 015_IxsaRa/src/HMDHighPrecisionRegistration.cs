/*
 * Lets the user place a position marker and a direction marker by ray dragging, then build a world
 * anchor at the first marker facing the second. Once the scene init event fires, Init makes both
 * markers draggable, tints them, wires the button and, on HMD setups, shows the play area, which
 * OnDestroy hides again. Drag start and stop events keep a list of markers being dragged. While
 * that list is non-empty, a per-frame coroutine keeps the yellow line stretched between the
 * markers. The button hands a LookAt matrix to the HMD's TrackingSpaceRegistrationHMD and resets
 * both drag handles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem.XR;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using IxsaRa.ViewingSetupModule;
using IxsaRa.Core;
using UnityEngine.Events;

public class HMDHighPrecisionRegistration : MonoBehaviour
{
    public GameObject positionMarker;
    public GameObject directionMarker;
    public GameObject directionLine;

    public Button createAnchorButton;

    /// <summary>
    /// Markers currently being dragged; the line redraw coroutine runs only while this holds at
    /// least one entry.
    /// </summary>
    List<IxsaRaRayInteractable> activeInteractables;

    /// <summary>
    /// Handle of the running redraw coroutine, kept so it can be stopped before a new one replaces
    /// it.
    /// </summary>
    private IEnumerator activeDraggingCoroutine;

    void Awake()
    {
        activeInteractables = new List<IxsaRaRayInteractable>();
        // Setup is deferred to the scene init event, so markers, button and play area are wired
        // then rather than in Awake.
        SceneManager.instance.sceneInitDoneEvent.AddListener(Init);
    }

    private void OnDestroy()
    {
        // Mirrors Init: the play area shown there on HMD setups is hidden again when this object
        // goes away.
        ViewingSetup vs = UserManager.instance.GetLocalUser().GetViewingSetup();
        if (vs.deviceType == ViewingSetup.DeviceType.HMD)
        {
            PersistentSpatialAnchor pstaAnchor = vs.GetComponent<PersistentSpatialAnchor>();
            if (pstaAnchor != null)
            {
                pstaAnchor.EnablePlayareaVisualization(false);
            }
        }
    }

    void Init()
    {
        AddDraggingFunctionality(positionMarker);
        AddDraggingFunctionality(directionMarker);
        // Markers get half-transparent tints, red for position and green for direction, while the
        // line stays opaque yellow.
        positionMarker.GetComponentInChildren<MeshRenderer>().material.color = new Color(1,0,0,0.5f);
        directionMarker.GetComponentInChildren<MeshRenderer>().material.color = new Color(0, 1, 0, 0.5f);
        directionLine.GetComponentInChildren<MeshRenderer>().material.color = Color.yellow;

        createAnchorButton.onClick.AddListener(CreateAnchorButtonOnClick);

        ViewingSetup vs = UserManager.instance.GetLocalUser().GetViewingSetup();
        if (vs.deviceType == ViewingSetup.DeviceType.HMD)
        {
            PersistentSpatialAnchor pstaAnchor = vs.GetComponent<PersistentSpatialAnchor>();
            if (pstaAnchor != null)
            {
                pstaAnchor.EnablePlayareaVisualization(true);
            }
        }
    }

    /// <summary>
    /// Gives one marker a drag handle networked as its name plus "_DH" and a ray interactable, puts
    /// a DragTrigger on its mesh child, relays drag events and registers it for camera raycasts.
    /// </summary>
    void AddDraggingFunctionality(GameObject go)
    {
        DragHandle dragHandle_pos_0 =
            ObjectDraggingManager.instance.AddDragHandle(go, go.name, null, null, false, 0.1f, 10, networkName: go.name + "_DH");

        IxsaRaRayInteractable IxsaRaRayInteractable_Slider_pos_0 =
            ObjectDraggingManager.instance.AddIxsaRaRayInteractable(
                go, constTX: new Vector2(0,0),
                constTY: new Vector2(0, 0),
                constTZ: new Vector2(0, 0),
                constRX: new Vector2(0, 0),
                constRY: null,
                constRZ: null,
                constSX: null,
                constSY: null);
        // The DragTrigger sits on the mesh renderer's object, not the marker root, and points at
        // the interactable just created.
        go.GetComponentInChildren<MeshRenderer>().gameObject.AddComponent<DragTrigger>().rayInteractable
            = IxsaRaRayInteractable_Slider_pos_0;

        // The drag handle and this class hear the same start/stop flag; the lambda captures the
        // interactable so the handler knows which marker changed.
        IxsaRaRayInteractable_Slider_pos_0.draggingStartStopEvent.AddListener(dragHandle_pos_0.OnDraggingStartStopEvent);
        IxsaRaRayInteractable_Slider_pos_0.draggingStartStopEvent.AddListener(
            flag => OnDraggingStartStopEvent(IxsaRaRayInteractable_Slider_pos_0, flag));
    
        CameraRaycastObjectRegistration.instance.RegisterObject(go);
    }

    void CreateAnchorButtonOnClick()
    {
        // The matrix sits at the position marker with its forward (+Z) axis aimed at the direction
        // marker, e.g. markers at (0,0,0) and (0,0,2) give an unrotated matrix at the origin.
        Matrix4x4 mat = Matrix4x4.LookAt(
            positionMarker.transform.localToWorldMatrix.GetPosition(),
            directionMarker.transform.localToWorldMatrix.GetPosition(), 
            Vector3.up);

        ViewingSetup vs = UserManager.instance.GetLocalUser().GetViewingSetup();
        // The click does nothing unless the local setup is an HMD with a
        // TrackingSpaceRegistrationHMD component.
        if (vs.deviceType == ViewingSetup.DeviceType.HMD)
        {
            TrackingSpaceRegistrationHMD tsrhmd = vs.GetComponent<TrackingSpaceRegistrationHMD>();
            if (tsrhmd != null)
            {
                tsrhmd.CreateAnchorAndWorldReferenceFromWorldMatrix(mat);
                positionMarker.GetComponent<DragHandle>().ResetDragHandle();
                directionMarker.GetComponent<DragHandle>().ResetDragHandle();

                // The line is redrawn once here because the per-frame redraw only runs during
                // drags.
                DirectionLineVisualization();
            }
        }
    }

    /// <summary>
    /// A true flag means a drag started, false means it stopped; the list ignores repeated starts
    /// or stops for the same marker.
    /// </summary>
    void OnDraggingStartStopEvent(IxsaRaRayInteractable interactable, bool flag)
    {
        if (flag)
        {
            if(!activeInteractables.Contains(interactable))
            {
                activeInteractables.Add(interactable);
            }

            // Network ownership of the line is taken at drag start, before this client begins
            // moving its transform every frame.
            directionLine.GetComponent<TelneMex.NetworkScenegraphObject>().TakeOwnership();
        }
        else
        {
            if (activeInteractables.Contains(interactable))
            {
                activeInteractables.Remove(interactable);
            }
        }

        // Both branches stop any old coroutine, and a non-empty list starts a fresh one. Trace: A
        // starts (count 1, start), B starts (2, restart), A stops (1, restart), B stops (0, stop).
        if (activeInteractables.Count == 0)
        {
            if (activeDraggingCoroutine != null)
            {
                StopCoroutine(activeDraggingCoroutine);
            }
        }
        else if (activeInteractables.Count > 0)
        {
            if (activeDraggingCoroutine != null)
            {
                StopCoroutine(activeDraggingCoroutine);
            }

            activeDraggingCoroutine = ActiveDraggingCoroutine();
            StartCoroutine(activeDraggingCoroutine);
        }
    }

    /// <summary>
    /// Loops until StopCoroutine ends it, redrawing the line once per frame.
    /// </summary>
    IEnumerator ActiveDraggingCoroutine()
    {
        while (true)
        {
            DirectionLineVisualization();

            yield return null;
        }
    }

    void DirectionLineVisualization()
    {
        // The line is centred halfway between the markers.
        directionLine.transform.position = Vector3.Lerp(
            positionMarker.transform.position, directionMarker.transform.position, 0.5f);
        // LookRotation aims local Z from the position marker to the direction marker; the extra
        // 90° about X turns local Y onto that axis, so the line's length runs along Y.
        directionLine.transform.rotation = Quaternion.LookRotation(
            directionMarker.transform.position - positionMarker.transform.position, Vector3.up)
            * Quaternion.Euler(90,0,0);
        // Y scale is half the marker distance (markers 4 m apart give 2), with a fixed 0.02
        // thickness in X and Z.
        directionLine.transform.localScale = new Vector3(
            0.02f, 0.5f*(positionMarker.transform.position - directionMarker.transform.position).magnitude, 0.02f);

    }
}
