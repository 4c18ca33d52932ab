using UnityEngine;

namespace TelneMex
{
    // this is required for anything that should be parentable (like a vis panel, or an infoViz plane), but is not a "PlacementTeleporter"
    // (otherwise the user's movement would propagate across the network)
    public class NetworkScenegraphObject : NetworkLocalTransformObject
    {


        /// <summary>
        /// The parent id is sent over the network first, then the local transform is reparented.
        /// </summary>
        public void SetParent(NetworkObject p, bool worldPositionStays = false) {
            networkTransform.SetParent(p.id);
            ApplyParent(p, worldPositionStays);
        }

        public void Teleport() {
            networkTransform.Teleport();
        }

        public override void SetPosition(Vector3 pos, uint index) {
            base.SetPosition(pos, index);
        }

        /// <summary>
        /// A parentId of 0 leaves the parent unchanged. Otherwise parenting waits until the parent
        /// object exists locally.
        /// </summary>
        public override void SetTransformParent(uint parentId, uint index, bool worldPositionStays = true) {
            // the reason why the item has a parent; something wants to be parented
            if (parentId != 0) {
                connection.WhenObjectAppears(parentId, (NetworkObject parent) => {
                    ApplyParent(parent, worldPositionStays);
                });
            }
        }

    }
}
