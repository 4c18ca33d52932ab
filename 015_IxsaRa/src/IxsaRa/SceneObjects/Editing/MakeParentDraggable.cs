/*
 * Makes the parent object draggable by ray interaction. When the parent has no
 * IxsaRaRayInteractable, it adds one, links any NetworkObject and ensures a linked DragTrigger. It
 * records which components it added so OnDestroy removes only those. When a drag stops, it
 * re-applies the enclosing ObjectDataTarget's current target.
 */
using UnityEngine;
using TelneMex;
using IxsaRa.Core;
using IxsaRa.UI;

namespace IxsaRa.SceneObjects.Editing
{
    public class MakeParentDraggable : MonoBehaviour
    {
        /// <summary>
        /// True means the component was already there and must be left alone; false marks a
        /// component this object added.
        /// </summary>
        private bool parentHadOwnInteractable = true;
        private bool parentHadOwnDragTrigger = true;

        private void Awake()
        {
            // Requires a parent, since transform.parent is dereferenced directly.
            GameObject parentObj = transform.parent.gameObject;

            IxsaRaRayInteractable rayInteractable = parentObj.GetComponent<IxsaRaRayInteractable>();
            if (rayInteractable == null)
            {
                parentHadOwnInteractable = false;

                rayInteractable = parentObj.AddComponent<IxsaRaRayInteractable>();
                NetworkObject netObj = parentObj.GetComponent<NetworkObject>();
                // Unity's bool conversion is false for a missing or destroyed NetworkObject,
                // leaving the interactable unlinked.
                if (netObj)
                {
                    rayInteractable.networkObject = netObj;
                }

                // The DragTrigger is only checked when the interactable was added here. With a
                // pre-existing interactable the flag stays true and any DragTrigger is never
                // removed.
                DragTrigger dragTrigger = parentObj.GetComponent<DragTrigger>();
                if(dragTrigger == null)
                {
                    parentHadOwnDragTrigger = false;
                    dragTrigger = parentObj.AddComponent<DragTrigger>();
                }
                dragTrigger.rayInteractable = rayInteractable;
            }
            
            rayInteractable.draggingStartStopEvent.AddListener(OnDragEvent);
        }

        private void OnDestroy()
        {
            IxsaRaRayInteractable rayInteractable = transform.parent.gameObject.GetComponent<IxsaRaRayInteractable>();
            if (rayInteractable != null)
            {
                rayInteractable.draggingStartStopEvent.RemoveListener(OnDragEvent);
            }
            if (!parentHadOwnInteractable)
            {
                // The components are fetched from the parent again rather than cached; Destroy
                // takes effect at the end of the frame.
                Destroy(transform.parent.gameObject.GetComponent<IxsaRaRayInteractable>());
            }
            if (!parentHadOwnDragTrigger)
            {
                Destroy(transform.parent.gameObject.GetComponent<DragTrigger>());
            }
        }

        private void OnDragEvent(bool flag)
        {
            // Only a false flag from draggingStartStopEvent triggers the refresh; a true flag does
            // nothing.
            if (!flag)
            {
                // Read and Write target so that inspector panels are aligned correctly
                ObjectDataTarget target = GetComponentInParent<ObjectDataTarget>();
                if (target != null)
                {
                    target.SetTarget(target.GetTarget());
                }
            }
        }
    }
}
