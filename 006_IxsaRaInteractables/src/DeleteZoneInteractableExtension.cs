/*
 * Lets a grabbed interactable be deleted by a DeleteZone, tracking which zones it is inside while
 * held. Trigger events while selected notify each zone on entry and exit. Under the OnSelectExit
 * policy, releasing the object inside any tracked zone destroys it; under OnTriggerEnter, entering
 * a zone while held destroys it at once. Delete first tells every tracked zone the object left, so
 * their feedback counts drop before the object is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace IxsaRa.Interactables
{
    [RequireComponent(typeof(Rigidbody), typeof(XRBaseInteractable))]
    public class DeleteZoneInteractableExtension : MonoBehaviour
    {
        public enum DeletePolicy
        {
            OnTriggerEnter,
            OnSelectExit,
        }
        private List<DeleteZone> collidingDeleteZones = new();
        private XRBaseInteractable interactable;

        public DeletePolicy deletePolicy = DeletePolicy.OnSelectExit;
        
        /// <summary>
        /// Cleared by the first release, which is otherwise ignored. Until then trigger entries are
        /// skipped too, so an object created inside a zone survives its first grab.
        /// </summary>
        [SerializeField, Tooltip("If true, the object will not be deleted until the user releases the object once. Use this setting if you instantiate the object inside a DeleteZone.")] private bool preventInstantDelete = true;

        private void Start()
        {
            interactable = GetComponent<XRBaseInteractable>();
            interactable.selectExited.AddListener(OnSelectExit);
        }

        private void OnDestroy()
        {
            interactable.selectExited.RemoveListener(OnSelectExit);
        }

        private void OnSelectExit(SelectExitEventArgs arg0)
        {
            if (preventInstantDelete)
            {
                preventInstantDelete = false;
                return;
            }

            if (deletePolicy == DeletePolicy.OnSelectExit && collidingDeleteZones.Count > 0)
                Delete();
        }

        private void Delete()
        {
            foreach (var deleteZone in collidingDeleteZones)
                deleteZone.OnDeleteZoneExit(this);
            
            collidingDeleteZones.Clear();
            
            Destroy(gameObject);
        }

        private void OnTriggerEnter(Collider other)
        {
            // Only held objects count, so a zone overlapping a resting object has no effect.
            if (!interactable.isSelected || preventInstantDelete) return;

            var deleteZone = other.GetComponent<DeleteZone>();

            // With this policy any DeleteZone the held object enters deletes it.
            if (deletePolicy == DeletePolicy.OnTriggerEnter && deleteZone != null)
            {
                Delete();
                return;
            }
            if (deleteZone != null && !collidingDeleteZones.Contains(deleteZone))
            {
                deleteZone.OnDeleteZoneEnter(this);
                collidingDeleteZones.Add(deleteZone);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            // Exits are ignored while the object is not held. Under OnSelectExit, a release inside
            // a zone has already deleted the object.
            if (!interactable.isSelected) return;
            
            var deleteZone = other.GetComponent<DeleteZone>();

            if (deleteZone != null && collidingDeleteZones.Contains(deleteZone))
            {
                deleteZone.OnDeleteZoneExit(this);
                collidingDeleteZones.Remove(deleteZone);
            }
        }
    }
}
