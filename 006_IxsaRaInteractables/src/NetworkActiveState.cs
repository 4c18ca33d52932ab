/*
 * Holds a boolean active state that is shared through a network property and reported through
 * activeStateChanged. Before the network object is ready, SetActive applies the value locally.
 * Afterwards it goes through the property, whose change callback stores the value and raises the
 * event. On readiness the owner republishes its local value.
 */
using TelneMex;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Interactables
{
    public class NetworkActiveState : MonoBehaviour, INetworkBehaviour
    {
        /// <summary>
        /// Serves as the starting value and the local copy, and is the only value used before
        /// Register.
        /// </summary>
        [SerializeField] private bool activeState;
        private NetworkProperty<bool> activeStateProperty;
        
        public UnityEvent<bool> activeStateChanged = new UnityEvent<bool>();
        
        public bool currentActiveState
        {
            get
            {
                // Once Register has created the property, the network value is read instead of the
                // field.
                if (activeStateProperty != null) return activeStateProperty!.Get();
                return activeState;
            }
        }
        
        private NetworkObject networkObject;
        private bool isReady = false;

        public void Activate() => SetActive(true);
        public void Deactivate() => SetActive(false);

        public void SetActive(bool state)
        {
            UpdateActiveState(state);
        }
        
        private void UpdateActiveState(bool state)
        {
            if (isReady)
                activeStateProperty.SetIfChanged(state);
            else 
                OnActiveStateChanged(state);
        }
        
        public void Register(NetworkObject networkObject)
        {
            this.networkObject = networkObject;
            networkObject.WhenReady(OnReady);

            activeStateProperty = new NetworkProperty<bool>(OnActiveStateChanged, activeState);
            networkObject.AddProperty(nameof(activeStateProperty), activeStateProperty);
        }

        private void OnActiveStateChanged(bool state)
        {
            activeState = state;
            activeStateChanged.Invoke(state);
        }

        private void OnReady()
        {
            isReady = true;
            // Only the owner pushes its state, so a value set locally before readiness is
            // published through the property.
            if (networkObject.IsOwnedByMe())
                UpdateActiveState(activeState);
        }
    }
}
