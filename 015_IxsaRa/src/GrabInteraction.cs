/*
 * Lets an XR direct interactor grab the interactable it is currently touching. CollideEnter and
 * CollideExit track a single touched object. StartManipulation checks that object's DragHandle for
 * a docking lock and a network lock, force-selects it through the interaction manager, and
 * disables this collider. StopManipulation releases the selection, unlocks the handle, re-enables
 * the collider and forgets the object.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using IxsaRa.Core;

public class GrabInteraction : MonoBehaviour
{
    public XRInteractionManager interactionManager;
    public UnityEngine.XR.Interaction.Toolkit.Interactors.XRDirectInteractor directInteractor;

    private UnityEngine.XR.Interaction.Toolkit.Interactables.XRBaseInteractable interactable;

    private GameObject coll;//current colliding object


    void Update()
    {
        if(interactionManager == null)
        {
            // The manager is looked up by name every frame until it is found.
            interactionManager = GameObject.Find("XRInteractionManager")? GameObject.Find("XRInteractionManager").GetComponent<XRInteractionManager>() : null;
        }
    }

    public void StartManipulation()
    {
        if (interactionManager != null && coll != null)
        {
            if (coll.GetComponent<UnityEngine.XR.Interaction.Toolkit.Interactables.XRBaseInteractable>())
            {
                // The interactable must also carry a DragHandle, since this is used without a null
                // check.
                DragHandle handle = coll.GetComponent<DragHandle>();
                if (handle.IsDockingSlotLocked())
                {
                    Debug.Log("Object is grabbed from a locked docking slot -> abort");
                    return;
                }
                if (!handle.TryLockObject())
                {
                    Debug.Log("Object is locked by an other network user -> abort");
                    return;
                }

                interactable = coll.GetComponent<UnityEngine.XR.Interaction.Toolkit.Interactables.XRBaseInteractable>();
                interactionManager.SelectEnter(directInteractor, interactable);

                coll.GetComponent<DragHandle>().Lock(null);

                // With the collider disabled, no new trigger contacts can replace the held object.
                GetComponent<Collider>().enabled = false;
            }
        }
        else
        {
            // If there is no manager or nothing is touched, the grab state is cleared and the
            // collider re-enabled.
            interactable = null;
            GetComponent<Collider>().enabled = true;
        }

    }



    public void StopManipulation()
    {
        if (interactable != null)
        {
            interactionManager.SelectExit(directInteractor, interactable);
            coll.GetComponent<DragHandle>().Unlock();
        }
        interactable = null;
        GetComponent<Collider>().enabled = true;
        coll = null;
    }



    public void CollideEnter(GameObject gameObject)
    {
        // The first interactable touched wins; others are ignored until it exits.
        if (coll == null && gameObject.GetComponent<UnityEngine.XR.Interaction.Toolkit.Interactables.XRBaseInteractable>())
        {
            coll = gameObject;
        }
    }

    public void CollideExit(GameObject gameObject)
    {
        // Exits from objects other than the tracked one leave the current one in place.
        if (coll == gameObject)
        {
            coll = null;
        }

    }


}
