// Stand-in for XRGrabInteractable and XRGeneralGrabTransformer (Unity package com.unity.xr.interaction.toolkit): grab settings held; first/last select events from the interaction manager. No attach or physics.
namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    public class XRGrabInteractable : XRBaseInteractable
    {
        public bool throwOnDetach = true;
        public bool useDynamicAttach;
        public bool snapToColliderVolume = true;

        public SelectEnterEvent firstSelectEntered { get; set; } = new SelectEnterEvent();
        public SelectExitEvent lastSelectExited { get; set; } = new SelectExitEvent();

        /// <summary>
        /// Unlike XRI's grab interactable, selecting here moves nothing and touches no Rigidbody;
        /// only the select events fire.
        /// </summary>
        protected override void OnSelectEntered(SelectEnterEventArgs args)
        {
            base.OnSelectEntered(args);
            if (interactorsSelecting.Count == 1) firstSelectEntered?.Invoke(args);
        }

        protected override void OnSelectExited(SelectExitEventArgs args)
        {
            base.OnSelectExited(args);
            if (interactorsSelecting.Count == 0) lastSelectExited?.Invoke(args);
        }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Transformers
{
    public class XRGeneralGrabTransformer : MonoBehaviour
    {
        public bool allowOneHandedScaling = true;
        public bool allowTwoHandedScaling;
    }
}
