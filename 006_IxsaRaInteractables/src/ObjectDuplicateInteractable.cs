/*
 * Acts as a spawner: when the first interactor selects it, it creates objectToSpawn at
 * spawnTransform, or at its own transform, and hands that selection to the new object through the
 * interaction manager. Hover and select enter and exit recompute the feedback flags and write them
 * into networkState. The network change hooks then show or hide the listed feedback GameObjects
 * and Behaviours. Select events are ignored while another peer holds the lock.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace IxsaRa.Interactables
{
    public class ObjectDuplicateInteractable : BaseInteractable
    {
        public GameObject objectToSpawn;

        [Header("Optional")]
        public Transform spawnTransform;

        public List<GameObject> hoverFeedbackObjects = new List<GameObject>();
        public List<Behaviour> hoverFeedbackBehaviours = new List<Behaviour>();
        public List<GameObject> selectFeedbackObjects = new List<GameObject>();
        public List<Behaviour> selectFeedbackBehaviours = new List<Behaviour>();

        public bool showHoverFeedbackWhileSelected = true;


        private void SpawnAndSelectObject(IXRSelectInteractor selectInteractor)
        {
            // Uses an explicit != null test, which also treats a destroyed Unity object as
            // missing.
            Transform spawnPoint = spawnTransform != null ? spawnTransform : this.transform;

            GameObject instance = Instantiate(objectToSpawn, spawnPoint.position, spawnPoint.rotation);
            // Only an XRBaseInteractable on the spawned root is looked up. Without one, the object
            // is spawned but nothing gets selected.
            XRBaseInteractable interactable = instance.GetComponent<XRBaseInteractable>();

            if(interactable != null)
            {
                interactionManager.SelectEnter(selectInteractor, interactable);
            }
        }

        protected void UpdateHoverAndSelectedFeedback()
        {
            // Example: one interactor hovering and one selecting, with
            // showHoverFeedbackWhileSelected false, gives isHovered false, so hover feedback hides
            // during selection.
            bool isHovered = interactorsHovering.Count > 0 && (interactorsSelecting.Count == 0 || showHoverFeedbackWhileSelected);
            bool isSelected = interactorsSelecting.Count > 0;

            networkState.UpdateIsHovered(isHovered);
            networkState.UpdateIsSelected(isSelected);
        }

        // Feedback override methods

        protected override void OnHoverEntered(HoverEnterEventArgs args)
        {
            base.OnHoverEntered(args);
            // The base call has already pushed the raw hover flag. This call then writes the
            // feedback rule's value, so the last value written wins.
            UpdateHoverAndSelectedFeedback();
        }

        protected override void OnHoverExited(HoverExitEventArgs args)
        {
            base.OnHoverExited(args);
            UpdateHoverAndSelectedFeedback();
        }

        protected override void OnSelectEntered(SelectEnterEventArgs args)
        {
            // Returning before the base call skips the base handling, the feedback update and the
            // spawn while another peer holds the lock.
            if (networkState.isLockedByOther)
                return;

            base.OnSelectEntered(args);
            UpdateHoverAndSelectedFeedback();

            // A count of 1 means this is the first selecting interactor; further interactors
            // joining the selection spawn nothing more.
            if (interactorsSelecting.Count == 1 && objectToSpawn != null)
            {
                SpawnAndSelectObject(args.interactorObject);
            }
        }

        protected override void OnSelectExited(SelectExitEventArgs args)
        {
            if (networkState.isLockedByOther)
                return;

            base.OnSelectExited(args);
            UpdateHoverAndSelectedFeedback();
        }


        // Network feedback override methods
        protected override void OnSelectNetworkStateChanged(bool state)
        {
            // Feedback follows the networked select state rather than local events, so it reflects
            // the flag whichever path set it.
            SetSelectFeedbackEnabled(state);
        }

        protected override void OnHoverNetworkStateChanged(bool state)
        {
            SetHoverFeedbackEnabled(state);
        }


        private void SetSelectFeedbackEnabled(bool enabled)
        {
            foreach (GameObject go in selectFeedbackObjects)
            {
                go.SetActive(enabled);
            }
            foreach (Behaviour b in selectFeedbackBehaviours)
            {
                b.enabled = enabled;
            }
        }

        private void SetHoverFeedbackEnabled(bool enabled)
        {
            foreach (GameObject go in hoverFeedbackObjects)
            {
                go.SetActive(enabled);
            }
            foreach (Behaviour b in hoverFeedbackBehaviours)
            {
                b.enabled = enabled;
            }
        }
    }
}
