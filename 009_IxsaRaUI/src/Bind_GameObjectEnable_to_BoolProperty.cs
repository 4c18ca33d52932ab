/*
 * Puts a GameObject's active state on a networked bool property, so changes to the property show
 * or hide objectToControl.
 */
using IxsaRa.UI;
using UnityEngine;
using TelneMex;


namespace IxsaRa.UI
{
    public class Bind_GameObjectEnable_to_BoolProperty : NetworkBehaviour
    {
        public GameObject objectToControl;
        public string propertyName = "enable";
        protected NetworkProperty<bool> enable;

        public override void Register(NetworkObject networkObject)
        {
            // The change callback calls SetActive, and the starting value is the object's current
            // activeSelf.
            networkObject.AddProperty(propertyName, enable = new NetworkProperty<bool>((bool v) => {
                    objectToControl.SetActive(v);
                }, objectToControl.activeSelf));
        }
    }
}
