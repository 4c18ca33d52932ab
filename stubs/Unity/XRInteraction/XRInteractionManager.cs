// Stand-in for UnityEngine.XR.Interaction.Toolkit.XRInteractionManager (Unity package com.unity.xr.interaction.toolkit):
// no device or target search; hover and select are entered and exited by calls (the project's code, or the host
// acting as the user's hand). It keeps both sides' lists and raises their events in XRI's order.
using System.Linq;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace UnityEngine.XR.Interaction.Toolkit
{
    public partial class XRInteractionManager : MonoBehaviour
    {
        /// <summary>
        /// An interactable is held by one interactor at a time (XRI's single select mode): a
        /// previous holder is exited first.
        /// </summary>
        public virtual void SelectEnter(IXRSelectInteractor interactor, IXRSelectInteractable interactable)
        {
            var x = interactor as XRBaseInteractor;
            var y = interactable as XRBaseInteractable;
            if (x == null || y == null || x.interactablesSelected.Contains(interactable)) return;
            foreach (var other in y.interactorsSelecting.ToList()) SelectExit(other, interactable);

            var args = new SelectEnterEventArgs { manager = this, interactorObject = interactor, interactableObject = interactable };
            x.interactablesSelected.Add(interactable);
            y.interactorsSelecting.Add(interactor);
            x.CallSelectEntered(args);
            y.CallSelectEntered(args);
        }

        public virtual void SelectExit(IXRSelectInteractor interactor, IXRSelectInteractable interactable) => SelectExit(interactor, interactable, false);

        internal void SelectExit(IXRSelectInteractor interactor, IXRSelectInteractable interactable, bool canceled)
        {
            var x = interactor as XRBaseInteractor;
            var y = interactable as XRBaseInteractable;
            if (x == null || y == null || !x.interactablesSelected.Contains(interactable)) return;
            var args = new SelectExitEventArgs { manager = this, interactorObject = interactor, interactableObject = interactable, isCanceled = canceled };
            x.interactablesSelected.Remove(interactable);
            y.interactorsSelecting.Remove(interactor);
            x.CallSelectExited(args);
            y.CallSelectExited(args);
        }

        public virtual void HoverEnter(IXRHoverInteractor interactor, IXRHoverInteractable interactable)
        {
            var x = interactor as XRBaseInteractor;
            var y = interactable as XRBaseInteractable;
            if (x == null || y == null || x.interactablesHovered.Contains(interactable)) return;
            var args = new HoverEnterEventArgs { manager = this, interactorObject = interactor, interactableObject = interactable };
            x.interactablesHovered.Add(interactable);
            y.interactorsHovering.Add(interactor);
            x.CallHoverEntered(args);
            y.CallHoverEntered(args);
        }

        public virtual void HoverExit(IXRHoverInteractor interactor, IXRHoverInteractable interactable) => HoverExit(interactor, interactable, false);

        internal void HoverExit(IXRHoverInteractor interactor, IXRHoverInteractable interactable, bool canceled)
        {
            var x = interactor as XRBaseInteractor;
            var y = interactable as XRBaseInteractable;
            if (x == null || y == null || !x.interactablesHovered.Contains(interactable)) return;
            var args = new HoverExitEventArgs { manager = this, interactorObject = interactor, interactableObject = interactable, isCanceled = canceled };
            x.interactablesHovered.Remove(interactable);
            y.interactorsHovering.Remove(interactor);
            x.CallHoverExited(args);
            y.CallHoverExited(args);
        }

        /// <summary>The scene's manager, made on demand as XRI does when none is assigned.</summary>
        internal static XRInteractionManager FindOrCreate()
        {
            var manager = FindFirstObjectByType<XRInteractionManager>();
            if (manager == null) manager = new GameObject("XR Interaction Manager").AddComponent<XRInteractionManager>();
            return manager;
        }
    }
}
