// Stand-in for UnityEngine.XR.Interaction.Toolkit.Interactables.XRBaseInteractable (Unity package com.unity.xr.interaction.toolkit):
// hover/select lists and events as driven by XRInteractionManager; no colliders or attach logic.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    public abstract partial class XRBaseInteractable : MonoBehaviour, IXRHoverInteractable, IXRSelectInteractable
    {
        XRInteractionManager manager;
        /// <summary>
        /// XRI's getter returns only the assigned or Awake-found manager, and its setter registers
        /// the interactable with the new manager. Here the getter finds or creates a manager on
        /// first read, and the setter only stores it.
        /// </summary>
        public XRInteractionManager interactionManager
        {
            get { if (manager == null) manager = XRInteractionManager.FindOrCreate(); return manager; }
            set { manager = value; }
        }

        public HoverEnterEvent hoverEntered { get; set; } = new HoverEnterEvent();
        public HoverExitEvent hoverExited { get; set; } = new HoverExitEvent();
        public SelectEnterEvent selectEntered { get; set; } = new SelectEnterEvent();
        public SelectExitEvent selectExited { get; set; } = new SelectExitEvent();

        public List<IXRHoverInteractor> interactorsHovering { get; } = new List<IXRHoverInteractor>();
        public List<IXRSelectInteractor> interactorsSelecting { get; } = new List<IXRSelectInteractor>();
        public bool isHovered => interactorsHovering.Count > 0;
        public bool isSelected => interactorsSelecting.Count > 0;

        protected virtual void Awake()
        {
            if (manager == null) manager = XRInteractionManager.FindOrCreate();
        }

        /// <summary>Like XRI: a disabled interactable leaves all interactions (canceled).</summary>
        protected virtual void OnDisable()
        {
            if (manager == null) return;
            foreach (var i in interactorsSelecting.ToList()) manager.SelectExit(i, this, true);
            foreach (var i in interactorsHovering.ToList()) manager.HoverExit(i, this, true);
        }

        internal void CallHoverEntered(HoverEnterEventArgs args) => OnHoverEntered(args);
        internal void CallHoverExited(HoverExitEventArgs args) => OnHoverExited(args);
        internal void CallSelectEntered(SelectEnterEventArgs args) => OnSelectEntered(args);
        internal void CallSelectExited(SelectExitEventArgs args) => OnSelectExited(args);

        protected virtual void OnHoverEntered(HoverEnterEventArgs args) => hoverEntered?.Invoke(args);
        protected virtual void OnHoverExited(HoverExitEventArgs args) => hoverExited?.Invoke(args);
        protected virtual void OnSelectEntered(SelectEnterEventArgs args) => selectEntered?.Invoke(args);
        protected virtual void OnSelectExited(SelectExitEventArgs args) => selectExited?.Invoke(args);
    }
}
