/*
 * Makes this object draggable by ray and resets the saw game's progress whenever a drag ends.
 * Start registers a drag handle, a ray interactable and a drag trigger with ObjectDraggingManager.
 * The interactable's start/stop event is wired to both the handle and StopDrag.
 */
using TelneMex;
using UnityEngine;
using IxsaRa.Core;

public class ResetButton : MonoBehaviour
{
    [SerializeField] private GameObject resetObj;
    [SerializeField] private SawGame sawGameController;
    // Start is called before the first frame update
    void Start()
    {
        GenerateDragHandle();
    }

    /// <summary>
    /// Receives the drag flag. A value of true at drag start is ignored, and false at drag end
    /// calls ResetSawProgress.
    /// </summary>
    private void StopDrag(bool drag)
    {
        if (drag)
        {
            return;
        }

        sawGameController.ResetSawProgress();
    }

    private void GenerateDragHandle()
    {
        // Without the dragging manager nothing is registered, and the button never responds.
        if (ObjectDraggingManager.instance == null) { return; }

        ObjectDraggingManager odmInstance = ObjectDraggingManager.instance;
        GameObject objectToManipulate = gameObject;
        string transformationFilter = "";
        bool applyObjectCenterScale = false;
        float objectCenterScaleMaxDistance = 0.1f;
        float objectCenterScaleMinDistance = 10f;
        // The handle uses maxTransDelta 0.1 and maxRotDelta 10, local persistence and no network
        // registration. Its network name is the object name plus a suffix.
        DragHandle dragHandle = odmInstance.AddDragHandle(objectToManipulate, objectId: transformationFilter, 
            relativeConstFlag: applyObjectCenterScale, maxTransDelta: objectCenterScaleMaxDistance,
            maxRotDelta: objectCenterScaleMinDistance, registrationMode: NetworkRegistrationMode.NONE, persistenceLevel: PersistenceLevel.LOCAL,
            networkName:gameObject.name + "_NTHO");

        IxsaRaRayInteractable rayInteractable = ObjectDraggingManager.instance.AddIxsaRaRayInteractable(gameObject,
              Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, false);
        rayInteractable.draggingStartStopEvent.AddListener(dragHandle.OnDraggingStartStopEvent);
        // The handle listener is added first, so it sees the stop event before the reset runs.
        rayInteractable.draggingStartStopEvent.AddListener(StopDrag);
        ObjectDraggingManager.instance.AddDragTrigger(gameObject, rayInteractable, true);
        // This check comes after the drag wiring, so dragging still works when camera raycast
        // registration is unavailable.
        if (CameraRaycastObjectRegistration.instance == null) { return; }
        CameraRaycastObjectRegistration.instance.RegisterObject(this.gameObject);
    }
}
