/*
 * Keeps a networked rigidbody's physics in step with ownership: after each ownership change the
 * owning peer simulates it with gravity while other peers hold it kinematic, and collisions pass
 * ownership toward the side this peer owns.
 */
using UnityEngine;
using TelneMex;
using UnityEngine.Events;

namespace IxsaRa.Core
{
    public class ManageOwnershipForRigidbody : MonoBehaviour
    {
        protected NetworkObject nobj;
        protected Rigidbody rb;

        public void Awake()
        {
            nobj = GetComponent<NetworkObject>();
            rb = GetComponent<Rigidbody>();
            // Needs a NetworkObject and a Rigidbody on the same GameObject before any ownership
            // change is raised.
            nobj.ownershipChange.AddListener(OnOwnershipChange);
        }

        void OnOwnershipChange()
        {
            if (rb)
            {
                var dh = gameObject.GetComponent<DragHandle>();
                // A dragged body stays kinematic even when owned here, though gravity still
                // follows ownership.
                if (dh && dh.IsDragged()) {
                    rb.isKinematic = true;
                    
                }
                else
                {
                    rb.isKinematic = !nobj.IsOwnedByMe();
                }
                rb.useGravity = nobj.IsOwnedByMe();
            }
        }

        void OnCollisionEnter(Collision collision)
        {
            var cNobj = collision.gameObject.GetComponent<NetworkObject>();
            if (cNobj != null)
            {
                // If neither body is owned here, nothing changes; a collider without a
                // NetworkObject makes this peer take ownership.
                if (nobj.IsOwnedByMe())
                {
                    cNobj.TakeOwnership();
                }
                else if (cNobj.IsOwnedByMe())
                {
                    nobj.TakeOwnership();
                }
            }
            else
                nobj.TakeOwnership();
        }

    }

}
