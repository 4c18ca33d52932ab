/*
 * Tracks a set of XR interactors and turns their separate hover and select callbacks into
 * aggregate edge events: first and last hover, first and last select, and first and last
 * interaction of either kind. Start registers the serialized list and, optionally, every child
 * interactor, adds itself to the static instance list and announces itself through instanceAdded,
 * then evaluates the current state. Each interactor callback re-checks that one interactor against
 * hoveringInteractors and selectingInteractors. Changes of a list's count between 0 and 1 drive
 * InvokeEvents. OnDestroy unregisters everything first, so closing events can fire before
 * aboutToBeDeleted.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace IxsaRa.Interactables
{
    public class InteractorEventAggregator : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every aggregator in the scene; other components subscribe
        /// here or read instances to find aggregators that started before them.
        /// </summary>
        public static UnityEvent<InteractorEventAggregator> instanceAdded = new UnityEvent<InteractorEventAggregator>();
        public static List<InteractorEventAggregator> instances = new List<InteractorEventAggregator>();

        // Essential Events
        public UnityEvent aboutToBeDeleted = new UnityEvent();

        // Custom Events
        public UnityEvent firstHoverEntered = new UnityEvent();
        public UnityEvent lastHoverExited = new UnityEvent();
        public UnityEvent firstSelectEntered = new UnityEvent();
        public UnityEvent lastSelectExited = new UnityEvent();
        public UnityEvent firstInteractionStarted = new UnityEvent();
        public UnityEvent lastInteractionEnded = new UnityEvent();

        // Interactors
        [SerializeField]
        private List<XRBaseInteractor> interactors = new List<XRBaseInteractor>();
        public bool aggregateAllInteractorsInChildren = true;
        private List<XRBaseInteractor> hoveringInteractors = new List<XRBaseInteractor>();
        private List<XRBaseInteractor> selectingInteractors = new List<XRBaseInteractor>();

        // Options
        private bool invokeEvents = true;

        private void Start()
        {
            instances.Add(this);

            // The serialized entries are copied and the list cleared because RegisterHelper skips
            // anything already in interactors; otherwise their listeners would never be attached.
            XRBaseInteractor[] previousInteractors = interactors.ToArray();
            interactors.Clear();
            RegisterHelper(previousInteractors);
            if(aggregateAllInteractorsInChildren)
            {
                RegisterHelper(GetComponentsInChildren<XRBaseInteractor>());
            }

            // Tell all instances that a new one has registered
            instanceAdded.Invoke(this);

            // Picks up interactors that are already hovering or selecting when tracking begins, so
            // the first events are not missed.
            EvaluateInteractionState();
        }

        private void OnDestroy()
        {
            // Runs before aboutToBeDeleted so listeners still receive the closing last-exit events
            // for interactors that were active at destruction.
            Unregister(interactors.ToArray());
            aboutToBeDeleted.Invoke();
            instances.Remove(this);
        }

        public void Register(XRBaseInteractor interactor)
        {
            RegisterHelper(interactor);
            // Only the added interactor is evaluated, because the others' states are already
            // reflected in the tracking lists.
            EvaluateInteractionState(interactor);
        }

        public void Register(XRBaseInteractor[] interactors)
        {
            RegisterHelper(interactors);
            EvaluateInteractionState();
        }

        private void RegisterHelper(XRBaseInteractor interactor)
        {
            // Duplicate registration is ignored, which keeps each interactor from getting a second
            // set of listeners and doubling every event.
            if (interactors.Contains(interactor))
                return;

            interactors.Add(interactor);
            interactor.hoverEntered.AddListener(OnHoverEntered);
            interactor.hoverExited.AddListener(OnHoverExited);
            interactor.selectEntered.AddListener(OnSelectEntered);
            interactor.selectExited.AddListener(OnSelectExited);
        }

        private void RegisterHelper(XRBaseInteractor[] interactors)
        {
            foreach(XRBaseInteractor i in interactors)
            {
                RegisterHelper(i);
            }
        }

        public void Unregister(XRBaseInteractor interactor)
        {
            UnregisterHelper(interactor);
            EvaluateInteractionState();
        }

        public void Unregister(XRBaseInteractor[] interactors)
        {
            foreach (XRBaseInteractor interactor in interactors)
            {
                UnregisterHelper(interactor);
            }
            EvaluateInteractionState();
        }

        private void UnregisterHelper(XRBaseInteractor interactor)
        {
            if (!interactors.Contains(interactor))
                return;

            interactors.Remove(interactor);
            interactor.hoverEntered.RemoveListener(OnHoverEntered);
            interactor.hoverExited.RemoveListener(OnHoverExited);
            interactor.selectEntered.RemoveListener(OnSelectEntered);
            interactor.selectExited.RemoveListener(OnSelectExited);
            // This must be done here because the interactor is no longer in interactors, so a
            // later evaluation would never drop it. Example: if it was the only hovering
            // interactor, the count becomes 0 and the last-hover events fire.
            if (hoveringInteractors.Remove(interactor) && hoveringInteractors.Count == 0)
                InvokeEvents(true, false);
            if (selectingInteractors.Remove(interactor) && selectingInteractors.Count == 0)
                InvokeEvents(false, true);
        }

        private void EvaluateInteractionState()
        {
            foreach(XRBaseInteractor interactor in interactors)
            {
                // Each per-interactor call raises the first and last events itself.
                EvaluateInteractionState(interactor);
            }
        }
        /// <summary>
        /// Example: interactor A starts hovering with nothing selected, so the count goes 0 to 1,
        /// hoverChanged is true, and firstInteractionStarted then firstHoverEntered fire. If B then
        /// hovers, the count becomes 2, hoverChanged stays false, and nothing fires.
        /// </summary>
        private void EvaluateInteractionState(XRBaseInteractor interactor)
        {
            bool hoverChanged = false;
            if (interactor.hasHover && !hoveringInteractors.Contains(interactor))
            {
                hoveringInteractors.Add(interactor);
                hoverChanged = hoveringInteractors.Count == 1;
            }
            else if (!interactor.hasHover && hoveringInteractors.Contains(interactor))
            {
                hoveringInteractors.Remove(interactor);
                hoverChanged = hoveringInteractors.Count == 0;
            }

            bool selectChanged = false;
            if (interactor.hasSelection && !selectingInteractors.Contains(interactor))
            {
                selectingInteractors.Add(interactor);
                selectChanged = selectingInteractors.Count == 1;
            }
            else if (!interactor.hasSelection && selectingInteractors.Contains(interactor))
            {
                selectingInteractors.Remove(interactor);
                selectChanged = selectingInteractors.Count == 0;
            }

            // The lists are updated even when events are off, so turning events back on does not
            // replay transitions that happened meanwhile.
            if (invokeEvents)
            {
                InvokeEvents(hoverChanged, selectChanged);
            }
        }

        private void InvokeEvents(bool hoverChanged, bool selectChanged)
        {
            if (invokeEvents)
            {
                if (hoverChanged)
                {
                    // firstInteractionStarted is raised only when nothing is selecting; hovering
                    // that begins during an ongoing selection is still the same interaction.
                    if (hoveringInteractors.Count == 1)
                    {
                        if (selectingInteractors.Count == 0)
                            firstInteractionStarted.Invoke();

                        firstHoverEntered.Invoke();
                    }
                    if (hoveringInteractors.Count == 0)
                    {
                        lastHoverExited.Invoke();
                        if (selectingInteractors.Count == 0)
                            lastInteractionEnded.Invoke();
                    }
                }
                if (selectChanged)
                {
                    if (selectingInteractors.Count == 1)
                    {
                        if (hoveringInteractors.Count == 0)
                            firstInteractionStarted.Invoke();

                        firstSelectEntered.Invoke();
                    }
                    // Symmetric to the hover branch: the interaction ends only when the last
                    // selection ends and no interactor is hovering.
                    if (selectingInteractors.Count == 0)
                    {
                        lastSelectExited.Invoke();
                        if (hoveringInteractors.Count == 0)
                            lastInteractionEnded.Invoke();
                    }
                }
            }
        }

        /// <summary>
        /// Only the enabled flag of each registered interactor is toggled; the tracking lists are
        /// changed only by whatever callbacks follow.
        /// </summary>
        public void SetInteractorsActive(bool state)
        {
            foreach (XRBaseInteractor interactor in interactors)
            {
                interactor.enabled = state;
            }
        }


        /// <summary>
        /// While false, hover and select tracking still continues; only the UnityEvents are
        /// suppressed.
        /// </summary>
        public void SetEventInvokeState(bool state)
        {
            invokeEvents = state;
        }

        private void OnSelectExited(SelectExitEventArgs args)
        {
            // Interactors that are not XRBaseInteractor instances are ignored, since the tracking
            // lists hold only that type.
            if (args.interactorObject is XRBaseInteractor xrInteractor)
                EvaluateInteractionState(xrInteractor);
        }

        private void OnSelectEntered(SelectEnterEventArgs args)
        {
            if (args.interactorObject is XRBaseInteractor xrInteractor)
                EvaluateInteractionState(xrInteractor);
        }

        private void OnHoverExited(HoverExitEventArgs args)
        {
            if (args.interactorObject is XRBaseInteractor xrInteractor)
                EvaluateInteractionState(xrInteractor);
        }

        private void OnHoverEntered(HoverEnterEventArgs args)
        {
            if (args.interactorObject is XRBaseInteractor xrInteractor)
                EvaluateInteractionState(xrInteractor);
        }
    }
}
