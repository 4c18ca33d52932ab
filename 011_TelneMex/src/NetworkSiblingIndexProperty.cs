/*
 * Syncs a transform's position among its siblings, starting from the sibling index it has at
 * construction.
 */
using UnityEngine;

namespace TelneMex
{
    public class NetworkSiblingIndexProperty : NetworkProperty<int>
    {
        private NetworkObject self;
        public NetworkSiblingIndexProperty(NetworkObject _self) : 
            base(i => { _self.gameObject.transform.SetSiblingIndex(i); }, _self.gameObject.transform.GetSiblingIndex())
        {
            self = _self;
        }
    }
}
