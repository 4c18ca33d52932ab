/*
 * When a collider enters whose parent chain has a DragHandle owned by this client, that handle is
 * reset; anything else is ignored.
 */
using UnityEngine;
using IxsaRa.Core;

public class RalraVia_ObjectResetTrigger : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        DragHandle dragHandle = other.GetComponentInParent<DragHandle>();

        if (dragHandle == null)
            return;

        if (!dragHandle.IsOwnedByMe())
            return;

        dragHandle.ResetDragHandle();
    }
}
