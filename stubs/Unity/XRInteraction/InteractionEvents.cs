// Stand-in for the XR Interaction Toolkit event args and events (Unity package com.unity.xr.interaction.toolkit): plain holders.
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace UnityEngine.XR.Interaction.Toolkit
{
    /// <summary>
    /// XRI's base class also exposes interactorObject and interactableObject. Here each subclass
    /// declares its own typed pair, so code holding only the base type cannot reach them.
    /// </summary>
    public abstract class BaseInteractionEventArgs
    {
        public XRInteractionManager manager { get; set; }
    }

    public class HoverEnterEventArgs : BaseInteractionEventArgs
    {
        public IXRHoverInteractor interactorObject { get; set; }
        public IXRHoverInteractable interactableObject { get; set; }
    }

    public class HoverExitEventArgs : BaseInteractionEventArgs
    {
        public IXRHoverInteractor interactorObject { get; set; }
        public IXRHoverInteractable interactableObject { get; set; }
        public bool isCanceled { get; set; }
    }

    public class SelectEnterEventArgs : BaseInteractionEventArgs
    {
        public IXRSelectInteractor interactorObject { get; set; }
        public IXRSelectInteractable interactableObject { get; set; }
    }

    public class SelectExitEventArgs : BaseInteractionEventArgs
    {
        public IXRSelectInteractor interactorObject { get; set; }
        public IXRSelectInteractable interactableObject { get; set; }
        public bool isCanceled { get; set; }
    }

    public sealed class HoverEnterEvent : UnityEvent<HoverEnterEventArgs> { }
    public sealed class HoverExitEvent : UnityEvent<HoverExitEventArgs> { }
    public sealed class SelectEnterEvent : UnityEvent<SelectEnterEventArgs> { }
    public sealed class SelectExitEvent : UnityEvent<SelectExitEventArgs> { }
}
