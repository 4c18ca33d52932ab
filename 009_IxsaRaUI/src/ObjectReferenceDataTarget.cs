/*
 * Data target whose PropertyObject can be set locally or through a networked id. Register adds the
 * targetUid network property. A non-empty incoming id is passed to Fixture.Reference with
 * FixtureFound as the callback, and FixtureFound sets the target.
 */
using IxsaRa.UI;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;

namespace IxsaRa.UI
{
    public class ObjectReferenceDataTarget : NetworkBehaviour, IDataTarget
    {
        public PropertyObject targetObject;
        public UnityEvent<PropertyObject> targetUpdated;
        public NetworkProperty<string> targetUid;

        public PropertyObject GetTarget() {
            return targetObject;
        }

        public void OnTarget(UnityAction<PropertyObject> listener)
        {
            targetUpdated.AddListener(listener);
            // Does not wait for Start: a target that is already present is delivered at once.
            if(targetObject != null)
            {
                listener.Invoke(targetObject);
            }
        }

        public void SetTarget(PropertyObject target)
        {
            targetObject = target;
            targetUpdated.Invoke(target);
        }

        public override void Register(NetworkObject networkObject) {
            networkObject.AddProperty("targetUid", targetUid = new NetworkProperty<string>(ApplyTargetUid));
        }

        void ApplyTargetUid(string fixtureId){
            // Null or empty ids are ignored, and the current target stays in place.
            if(!string.IsNullOrEmpty( fixtureId)) {
                Fixture.Reference<NetworkObject>(fixtureId, FixtureFound);
            }
        }
        void FixtureFound(NetworkObject f){
            
            SetTarget(f);
        }
    }
}
