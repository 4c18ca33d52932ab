using TelneMex;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    /// <summary>
    /// Holder of the PropertyObject that editor bindings and data views work on.
    /// </summary>
    public interface IDataTarget
    {
        PropertyObject GetTarget();
        void SetTarget(PropertyObject target);
        /// <summary>
        /// Adds a listener that is called with each new target.
        /// </summary>
        void OnTarget(UnityAction<PropertyObject> listener);
    }
}
