using IxsaRa.UI;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;

namespace IxsaRa.UI
{
    /// <summary>
    /// Holds a PropertyObject for editor bindings and notifies them when it changes.
    /// </summary>
    public class ObjectDataTarget : MonoBehaviour, IDataTarget
    {
        public PropertyObject targetObject;
        public UnityEvent<PropertyObject> targetUpdated;

        private void OnDestroy() {
            // A null notification tells listeners the editor is gone.
            targetUpdated.Invoke(null);
        }

        public PropertyObject GetTarget()
        {
            return targetObject;
        }

        public void OnTarget(UnityAction<PropertyObject> listener)
        {
            // Late listeners receive nothing until the next SetTarget or Start.
            targetUpdated.AddListener(listener);
        }

        /// <summary>
        /// Covers a target assigned in the Inspector, once every child Awake has subscribed.
        /// </summary>
        private void Start() {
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
