using UnityEngine;
using IxsaRa.Core;

//
// CreateDragHandle adds at runtime ray interactable components and moveability
//
public class CreateDragHandle : MonoBehaviour
{
    [SerializeField]
    private string namePostfix;

    void Start()
    {
        GenerateDragHandle();
    }

    private void GenerateDragHandle()
    {
        // Without a dragging manager nothing is added, and raycast registration is skipped as
        // well.
        if (ObjectDraggingManager.instance == null)
            return;

        // generate drag link if drag manager is present
        DragHandle dh = ObjectDraggingManager.instance.AddDragHandle(gameObject, networkName: this.name + namePostfix);

        IxsaRaRayInteractable rayInteractable = ObjectDraggingManager.instance.AddIxsaRaRayInteractable(gameObject);

        // connect drag link and rayInteractable
        rayInteractable.draggingStartStopEvent.AddListener(dh.OnDraggingStartStopEvent);
        ObjectDraggingManager.instance.AddDragTrigger(gameObject, rayInteractable);

        if (CameraRaycastObjectRegistration.instance == null)
            return;

        // add to manager, for performance purpose
        CameraRaycastObjectRegistration.instance.RegisterObject(gameObject);
    }
}
