/*
 * Links XR hover and select callbacks to a serializable NetworkInteractableState. After the base
 * toolkit handling runs, each enter or exit pushes the interactable's current isHovered or
 * isSelected flag into networkState. Awake subscribes four virtual hooks to the state's change
 * events, so subclasses react to a flag whichever path changed it. Register hands a NetworkObject
 * to that state.
 */
using UnityEngine;
using TelneMex;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit;

namespace IxsaRa.Interactables
{
    public class BaseInteractable : XRBaseInteractable, INetworkBehaviour
    {
        [SerializeField]
        protected NetworkInteractableState networkState = new NetworkInteractableState();

        public NetworkInteractableState GetNetworkState()
        {
            return networkState;
        }

        public virtual void Register(NetworkObject networkObject)
        {
            networkState.Register(networkObject);
        }

        protected virtual void Awake()
        {
            base.Awake();
            // Subscribing once in Awake lets subclasses override the hooks instead of adding their
            // own listeners. The hooks fire both for local updates made before Register and for
            // changes reported back through the network properties.
            networkState.isLockedChanged.AddListener(OnLockNetworkStateChanged);
            networkState.isHoveredChanged.AddListener(OnHoverNetworkStateChanged);
            networkState.isSelectedChanged.AddListener(OnSelectNetworkStateChanged);
            networkState.isActivatedChanged.AddListener(OnActivateNetworkStateChanged);
        }

        protected virtual void OnLockNetworkStateChanged(bool newState)
        {
        }

        protected virtual void OnSelectNetworkStateChanged(bool newState)
        {
        }

        protected virtual void OnHoverNetworkStateChanged(bool newState)
        {
        }

        protected virtual void OnActivateNetworkStateChanged(bool newState)
        {
        }

        protected override void OnSelectEntered(SelectEnterEventArgs args)
        {
            base.OnSelectEntered(args);
            // Reads isSelected after the base call rather than assuming false, so one interactor
            // leaving while another still selects keeps the flag true.
            networkState.UpdateIsSelected(isSelected);
        }

        protected override void OnSelectExited(SelectExitEventArgs args)
        {
            base.OnSelectExited(args);
            networkState.UpdateIsSelected(isSelected);
        }

        protected override void OnHoverEntered(HoverEnterEventArgs args)
        {
            base.OnHoverEntered(args);
            networkState.UpdateIsHovered(isHovered);
        }

        protected override void OnHoverExited(HoverExitEventArgs args)
        {
            base.OnHoverExited(args);
            networkState.UpdateIsHovered(isHovered);
        }
    }
}
