/*
 * Holds the PropertyObject that child editors work on. It broadcasts that object through
 * targetUpdated when it is set, at Start, and as null on destroy.
 */
using IxsaRa.UI;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;

namespace IxsaRa.UI
{
    public class ObjectDataTarget : MonoBehaviour, IDataTarget
    {
        public PropertyObject targetObject;
        public UnityEvent<PropertyObject> targetUpdated;
        /// <summary>
        /// Set in Start. Before that, OnTarget only registers the listener, and Start delivers the
        /// target to every listener registered by then.
        /// </summary>
        private bool started;

        private void OnDestroy() {
            // Sends null so that listeners can drop their target when this object goes away.
            targetUpdated.Invoke(null);
        }

        public PropertyObject GetTarget()
        {
            return targetObject;
        }

        public void OnTarget(UnityAction<PropertyObject> listener)
        {
            // Listeners added after Start receive the current target at once.
            targetUpdated.AddListener(listener);
            if(started && targetObject != null) {
                listener.Invoke(targetObject);
            }
        }

        private void Start() {
            started = true;
            if(targetObject != null) {
                targetUpdated.Invoke(targetObject);
            }
        }
        public void SetTarget(PropertyObject target)
        {
            targetObject = target;
            targetUpdated.Invoke(target);
        }
    }
}
