/*
 * Adds a "siblingIndex" network property to the object, which is not persistent, and parents added
 * children under an optional slot object instead of under itself. When the object links from an
 * ancestor, reparenting is switched off. Children are then left where they are, and the property
 * becomes a plain integer with an empty handler. The property name still exists, but sibling order
 * is not tracked.
 */
using UnityEngine;


namespace TelneMex
{
    // custom version of NetworkObject, NOT easily parentable because of Unity's PrefabUtility requiring same increfab
    public class NetworkHierarchyObject : NetworkObject
    {


        protected NetworkSiblingIndexProperty siblingIndexProperty;
        public GameObject slot;
        public bool disableReparenting = false;

        protected override void AddChild(PropertyObject child, bool worldPositionStays = false) {
            // While reparenting is disabled, the child keeps its current parent.
            if(disableReparenting) return;

            if (slot != null) {
                child.gameObject.transform.SetParent(slot.transform, worldPositionStays);
            } else {
                child.gameObject.transform.SetParent(gameObject.transform, worldPositionStays);
            }

        }

        public override GameObject GetSlot() {
            if (slot != null) return slot;
            return base.GetSlot();
        }

        protected override void Awake(){
            base.Awake();

            // This check runs after base.Awake. For LinkFromAncestor it overrides whatever the
            // inspector set for disableReparenting, so the branch below picks the placeholder
            // property.
            if(registrationMode == NetworkRegistrationMode.LinkFromAncestor) disableReparenting = true;

            if(!disableReparenting) {
                AddProperty("siblingIndex", siblingIndexProperty = new NetworkSiblingIndexProperty(this));
                siblingIndexProperty.isPersistent = false;
            } else {
                var prop = new NetworkProperty<int>((int _o) => {}, 0);
                AddProperty("siblingIndex", prop);
                prop.isPersistent = false;
            }
        }

        void UpdateIfChanged() {
            if(disableReparenting) return;
            // siblingIndexProperty is only created in Awake when reparenting is enabled, so the
            // guard above keeps this from touching a null field.
            siblingIndexProperty.SetIfChanged(gameObject.transform.GetSiblingIndex());
        }

    }
}
