// Stand-in for UnityEngine.XR.Interaction.Toolkit.Interactors.XRBaseInteractor and XRDirectInteractor (Unity package
// com.unity.xr.interaction.toolkit): hovered/selected lists and events as driven by XRInteractionManager; no device.
using System.Collections.Generic;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    public abstract partial class XRBaseInteractor : MonoBehaviour, IXRHoverInteractor, IXRSelectInteractor
    {
        public HoverEnterEvent hoverEntered { get; set; } = new HoverEnterEvent();
        public HoverExitEvent hoverExited { get; set; } = new HoverExitEvent();
        public SelectEnterEvent selectEntered { get; set; } = new SelectEnterEvent();
        public SelectExitEvent selectExited { get; set; } = new SelectExitEvent();

        /// <summary>
        /// Unlike XRI, where interactors find their own targets each frame, these lists change only
        /// when the interaction manager's enter and exit calls edit them.
        /// </summary>
        public List<IXRHoverInteractable> interactablesHovered { get; } = new List<IXRHoverInteractable>();
        public List<IXRSelectInteractable> interactablesSelected { get; } = new List<IXRSelectInteractable>();
        public bool hasHover => interactablesHovered.Count > 0;
        public bool hasSelection => interactablesSelected.Count > 0;

        internal void CallHoverEntered(HoverEnterEventArgs args) => OnHoverEntered(args);
        internal void CallHoverExited(HoverExitEventArgs args) => OnHoverExited(args);
        internal void CallSelectEntered(SelectEnterEventArgs args) => OnSelectEntered(args);
        internal void CallSelectExited(SelectExitEventArgs args) => OnSelectExited(args);

        protected virtual void OnHoverEntered(HoverEnterEventArgs args) => hoverEntered?.Invoke(args);
        protected virtual void OnHoverExited(HoverExitEventArgs args) => hoverExited?.Invoke(args);
        protected virtual void OnSelectEntered(SelectEnterEventArgs args) => selectEntered?.Invoke(args);
        protected virtual void OnSelectExited(SelectExitEventArgs args) => selectExited?.Invoke(args);
    }

    public partial class XRDirectInteractor : XRBaseInteractor { }
}
