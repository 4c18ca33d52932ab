/*
 * Adds sibling-index support to a behaviour attached to a NetworkObject. Register adds a
 * non-persistent "siblingIndex" property to that object. It is a tracking property when
 * reparenting is enabled and a placeholder integer with an empty handler otherwise.
 */
using UnityEngine;


namespace TelneMex
{
    // based on NetworkSiblingSlot except on NetworkBehaviour
    public class NetworkSiblingBehaviour : NetworkBehaviour
    {


        protected NetworkSiblingIndexProperty siblingIndexProperty;
        protected NetworkObject networkObject;
        public bool disableReparenting = false;

        public override void Register(NetworkObject _networkObject) {
            networkObject = _networkObject;
            if(!disableReparenting) {
                networkObject.AddProperty("siblingIndex", siblingIndexProperty = new NetworkSiblingIndexProperty(networkObject));
                siblingIndexProperty.isPersistent = false;
            } else {
                var prop = new NetworkProperty<int>((int _o) => {}, 0);
                networkObject.AddProperty("siblingIndex", prop);
                prop.isPersistent = false;
            }
        }
        void UpdateIfChanged() {
            if(disableReparenting) return;
            // Register must have run first, since siblingIndexProperty is only set there, and only
            // when reparenting is enabled.
            siblingIndexProperty.SetIfChanged(gameObject.transform.GetSiblingIndex());
        }

    }
}
