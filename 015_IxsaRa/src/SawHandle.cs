/*
 * Makes a saw handle draggable and returns it to its place beside the blade. Start builds the drag
 * setup through the dragging manager. ResetPos, also called by SawGame on reset, snaps the handle
 * to the blade position plus the offset SawGame stored for the matching side.
 */
using TelneMex;
using UnityEngine;
using IxsaRa.Core;

public class SawHandle : MonoBehaviour
{
    [SerializeField] SawGame sawGameController;
    [SerializeField] bool leftHandle;
    void Start()
    {
        GenerateDragHandle();
    }
    public void ResetPos(bool dragging)
    {
        // Only the peer owning the DragHandle moves it, and only when the call reports that
        // dragging has stopped.
        if (GetComponent<DragHandle>() == null || !GetComponent<DragHandle>().IsOwnedByMe()) return;
        if (dragging) return;
        var offset = leftHandle ? sawGameController.leftHandleOffset : sawGameController.rightHandleOffset;
        gameObject.transform.localPosition = sawGameController.sawBlade.transform.localPosition + offset;
        gameObject.transform.localRotation = Quaternion.identity;
    }


    void GenerateDragHandle()
    {
        if (ObjectDraggingManager.instance == null)
        {
            return;
        }
        DragHandle tempGrabTrigger3 = ObjectDraggingManager.instance.AddDragHandle(base.gameObject, "", null,null, relativeConstFlag: false, 0.1f, 10f, null, null, null, NetworkRegistrationMode.AutoGameObject, PersistenceLevel.PersistUntilOwnerDisconnect, name + "_NTHO");
        IxsaRaRayInteractable ixsaRaRayInteractable3 = ObjectDraggingManager.instance.AddIxsaRaRayInteractable(base.gameObject);
        // The start/stop event feeds both the drag handle and ResetPos, so releasing a handle
        // snaps it back to the blade.
        ixsaRaRayInteractable3.draggingStartStopEvent.AddListener(tempGrabTrigger3.OnDraggingStartStopEvent);
        ixsaRaRayInteractable3.draggingStartStopEvent.AddListener(ResetPos);

        ObjectDraggingManager.instance.AddDragTrigger(base.gameObject, ixsaRaRayInteractable3, recursive: true);

        if (CameraRaycastObjectRegistration.instance == null)
        {
            return;
        }
        CameraRaycastObjectRegistration.instance.RegisterObject(base.gameObject);

    }
}
