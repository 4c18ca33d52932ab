using UnityEngine;

namespace TelneMex
{
    // custom version of NetworkObject, NOT easily parentable because of Unity's PrefabUtility requiring same increfab
    public class NetworkObjectWithSlot : NetworkObject
    {


        public GameObject slot;

        /// <summary>
        /// Children are parented to the slot when one is assigned, otherwise to this object.
        /// </summary>
        protected override void AddChild(PropertyObject child, bool worldPositionStays = false) {
            if (slot != null) {
                child.gameObject.transform.SetParent(slot.transform, worldPositionStays);
            } else {
                child.gameObject.transform.SetParent(gameObject.transform, worldPositionStays);
            }
        }

        /// <summary>
        /// The slot, if assigned, is the point where children attach.
        /// </summary>
        public override GameObject GetSlot() {
            if (slot != null) return slot;
            return base.GetSlot();
        }
    }
}
