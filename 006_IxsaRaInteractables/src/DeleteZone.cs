/*
 * Marks a trigger volume that held interactables can be dropped into for deletion, and shows
 * feedback while any are inside. Extensions call OnDeleteZoneEnter and OnDeleteZoneExit as they
 * enter and leave, and the local count drives a single boolean. Once the network object is ready,
 * that boolean goes through an Or-aggregated network property, whose change callback toggles the
 * feedback objects and behaviours. Before readiness the feedback is applied directly.
 */
using System;
using System.Collections.Generic;
using TelneMex;
using UnityEngine;

namespace IxsaRa.Interactables
{
    [RequireComponent(typeof(Collider))]
    public class DeleteZone : MonoBehaviour, INetworkBehaviour
    {
        /// <summary>
        /// Stays false until the network object reports ready. Until then, feedback bypasses the
        /// network property.
        /// </summary>
        private bool isReady = false;
        
        public List<GameObject> deletionFeedbackObjects = new();
        public List<Behaviour> deletionFeedbackBehaviours = new();

        /// <summary>
        /// Holds the extensions inside this zone on this client. Each enter call adds an entry
        /// without checking, so the calling extension keeps duplicates out with its own Contains
        /// check.
        /// </summary>
        private List<DeleteZoneInteractableExtension> locallyContainedInteractables = new();
        /// <summary>
        /// Created in Register with the local count at that moment as its initial value.
        /// </summary>
        private NetworkAggregateProperty<bool> feedbackStateProperty;

        private Collider collider;
        [Header("Debug")]
        public bool verbose = false;

        private void Start()
        {
            collider = GetComponent<Collider>();
            // Made a trigger so held objects pass through it and raise trigger events instead of
            // colliding.
            collider.isTrigger = true;
        }

        public void OnDeleteZoneEnter(DeleteZoneInteractableExtension deletableObject)
        {
            locallyContainedInteractables.Add(deletableObject);
            SetDeleteFeedbackEnabled(true);
        }

        public void OnDeleteZoneExit(DeleteZoneInteractableExtension deletableObject)
        {
            locallyContainedInteractables.Remove(deletableObject);
            // Feedback stays on while at least one local object remains. For example, two objects
            // inside and one leaving still gives true.
            SetDeleteFeedbackEnabled(locallyContainedInteractables.Count > 0);
        }

        private void SetDeleteFeedbackEnabled(bool enabled)
        {
            if (verbose)
                Debug.Log(gameObject.name + " setting DeleteZone feedback enabled (" + enabled + ") with local object count at " + locallyContainedInteractables.Count);
            
            if (!isReady)
            { 
                OnFeedbackStatePropertyChanged(enabled);
                return;
            }
            feedbackStateProperty.SetIfChanged(enabled);
        }

        private void OnFeedbackStatePropertyChanged(bool enabled)
        {
            foreach (GameObject feedbackObject in deletionFeedbackObjects)
                feedbackObject.SetActive(enabled);

            foreach (Behaviour feedbackBehaviour in deletionFeedbackBehaviours)
                feedbackBehaviour.enabled = enabled;
        }

        public void Register(NetworkObject networkObject)
        {
            networkObject.WhenReady(OnReady);
            
            feedbackStateProperty = new NetworkAggregateProperty<bool>(OnFeedbackStatePropertyChanged, locallyContainedInteractables.Count > 0, AggregateType.Or);
            networkObject.AddProperty("FeedbackStateProperty", feedbackStateProperty);
        }

        private void OnReady()
        {
            isReady = true;
        }
    }
}
