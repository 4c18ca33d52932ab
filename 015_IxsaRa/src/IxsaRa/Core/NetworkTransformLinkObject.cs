using UnityEngine;
using TelneMex;

namespace IxsaRa.Core
{
    /// <summary>
    /// Linking transform objects are co-localized with network ready game objects on remote sites or sessions.
    /// </summary>
    public class NetworkTransformLinkObject : NetworkLocalTransformObject
    {
        protected override void Awake()
        {
            // registration mode (for objects used in multiple scenes only!) or done manually by name.
            registrationMode = NetworkRegistrationMode.PERSISTENT_MANUALLY;
            networkName = this.gameObject.name;

            // The object stays in the network until it is destroyed explicitly.
            persistenceLevel = PersistenceLevel.EXPLICIT_DESTROY;


            base.Awake();
        }
    }
}
