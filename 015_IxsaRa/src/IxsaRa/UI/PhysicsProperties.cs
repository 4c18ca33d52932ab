/*
 * Exposes a child Rigidbody's useGravity and isKinematic flags as network properties, whose
 * callbacks write incoming values back to the body.
 */
using UnityEngine;
using TelneMex;

namespace IxsaRa.UI
{
    public class PhysicsProperties : NetworkBehaviour
    {
        protected Rigidbody body;

        protected NetworkProperty<bool> useGravity;
        protected NetworkProperty<bool> isKinematic;

        public override void Register(NetworkObject networkObject)
        {
            // The body is looked up once and cached; if no Rigidbody is found, neither property is
            // registered and both fields stay null.
            if(body == null)
            {
                body = gameObject.GetComponentInChildren<Rigidbody>();
            }
            

            if(body)
            {
                networkObject.AddProperty("useGravity", useGravity = new NetworkProperty<bool>((bool value) => { body.useGravity = value; }, body.useGravity));
                networkObject.AddProperty("isKinematic", isKinematic = new NetworkProperty<bool>((bool value) => { body.isKinematic = value; }, body.isKinematic));
            }
        }
    }
}
