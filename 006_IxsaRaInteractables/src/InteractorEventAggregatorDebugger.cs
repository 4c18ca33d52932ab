/*
 * Shows an aggregator's state by toggling four GameObjects. Idle and interaction objects swap on
 * the first and last interaction events, and the hover and select objects follow their own first
 * and last events. It binds to the serialized aggregator or, failing that, to the most recently
 * started existing instance. It then switches to every aggregator announced later through
 * instanceAdded, unhooking the previous one first so only one aggregator is followed at a time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Interactables
{
    public class InteractorEventAggregatorDebugger : MonoBehaviour
    {
        public GameObject idleObject;
        public GameObject hoverObject;
        public GameObject selectObject;
        public GameObject interactionObject;

        [SerializeField]
        private InteractorEventAggregator aggregator;

        private void Start()
        {
            // Starts in the idle layout; events an aggregator raised before this component bound
            // to it are not replayed, so the layout stays until the next transition.
            idleObject.SetActive(true);
            hoverObject.SetActive(false);
            selectObject.SetActive(false);
            interactionObject.SetActive(false);

            InteractorEventAggregator.instanceAdded.AddListener(OnInstanceAdded);
            // An aggregator assigned in the inspector takes precedence; otherwise the last entry
            // of the static list is used. When that path binds, the apply below disconnects and
            // re-adds the same listeners, so they are not doubled.
            TrySetAggregatorIfNull();
            if(aggregator != null)
            {
                ApplyAggregator(aggregator);
            }
        }

        private void OnInstanceAdded(InteractorEventAggregator newAggregator)
        {
            // Each newly started aggregator replaces the current one, including one assigned in
            // the inspector.
            ApplyAggregator(newAggregator);
        }

        private void OnDestroy()
        {
            // The static event outlives this component, so the listener has to be removed here.
            InteractorEventAggregator.instanceAdded.RemoveListener(OnInstanceAdded);
            if(aggregator != null)
            {
                DisconnectAggregator();
            }
        }

        private void TrySetAggregatorIfNull()
        {
            if(aggregator == null)
            {
                List<InteractorEventAggregator> list = InteractorEventAggregator.instances;
                if (list.Count > 0)
                    ApplyAggregator(list[list.Count - 1]);
            }
        }

        private void ApplyAggregator(InteractorEventAggregator instance)
        {
            // Removes listeners from the previous aggregator first; otherwise events from both
            // would drive the same objects.
            if(aggregator != null)
            {
                DisconnectAggregator();
            }

            aggregator = instance;
            aggregator.firstHoverEntered.AddListener(OnFirstHoverEntered);
            aggregator.lastHoverExited.AddListener(OnLastHoverExited);
            aggregator.firstSelectEntered.AddListener(OnFirstSelectEntered);
            aggregator.lastSelectExited.AddListener(OnLastSelectExited);
            aggregator.firstInteractionStarted.AddListener(OnFirstInteractionStarted);
            aggregator.lastInteractionEnded.AddListener(OnLastInteractionEnded);
        }

        private void DisconnectAggregator()
        {
            aggregator.firstHoverEntered.RemoveListener(OnFirstHoverEntered);
            aggregator.lastHoverExited.RemoveListener(OnLastHoverExited);
            aggregator.firstSelectEntered.RemoveListener(OnFirstSelectEntered);
            aggregator.lastSelectExited.RemoveListener(OnLastSelectExited);
            aggregator.firstInteractionStarted.RemoveListener(OnFirstInteractionStarted);
            aggregator.lastInteractionEnded.RemoveListener(OnLastInteractionEnded);
        }


        // React to events
        private void OnLastSelectExited()
        {
            selectObject.SetActive(false);
        }

        private void OnFirstSelectEntered()
        {
            selectObject.SetActive(true);
        }

        private void OnLastHoverExited()
        {
            hoverObject.SetActive(false);
        }

        private void OnFirstHoverEntered()
        {
            hoverObject.SetActive(true);
        }

        private void OnLastInteractionEnded()
        {
            idleObject.SetActive(true);
            interactionObject.SetActive(false);
        }

        private void OnFirstInteractionStarted()
        {
            idleObject.SetActive(false);
            interactionObject.SetActive(true);
        }
    }
}
