/*
 * Base for views of one named property on the PropertyObject held by the nearest parent
 * IDataTarget. Awake finds the target, and Start registers a callback that reads the property as a
 * string and passes it to SetInitialValue, which subclasses override. SetValueFromString writes a
 * string back to the current target object.
 */
using UnityEngine;
using TelneMex;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    public class PropertyDataView : MonoBehaviour
    {
        protected IDataTarget target;
        /// <summary>
        /// Name used both to read and to write the value as a string on the target object.
        /// </summary>
        public string propertyName;

        protected virtual void Awake()
        {
            //check for an IDataTarget in parents            
            target = GetComponentInParent<IDataTarget>();
            if (target == null)
            {
                Debug.LogError("PropertyDataView needs an IDataTarget component on some parent");
                return;
            }
        }

        protected virtual void Start()
        {
                        
            // The delegate's parameter hides the target field: it is the object now targeted, and
            // a null object leaves the view unchanged.
            target.OnTarget(
                (UnityEngine.Events.UnityAction<PropertyObject>)
                delegate (PropertyObject target)
                {
                    if (target != null)
                    {
                        string value = target.GetPropertyValueAsString(propertyName);
                        SetInitialValue(value);
                    }
                }
            );
        }
        /// <summary>
        /// Does nothing by default; subclasses override it to display the value.
        /// </summary>
        protected virtual void SetInitialValue(string value)
        {
        }


        protected void SetValueFromString(string value)
        {
            if (this.target == null)
            {
                Debug.LogError("No DataTarget reference");
                return;
            }

            if (this.target.GetTarget() == null)
            {
                Debug.Log("No DataTarget");
                return;
            }
            // Comparing first skips the write when the target already holds this exact string.
            if (this.target.GetTarget().GetPropertyValueAsString(propertyName) != value)
            {
                this.target.GetTarget().SetPropertyValueFromString(propertyName, value);
            }
        }
    }

}
