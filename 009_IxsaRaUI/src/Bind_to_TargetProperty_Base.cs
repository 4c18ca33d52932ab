/*
 * Base for components bound to one named property of a PropertyObject chosen by a parent
 * IDataTarget. Awake registers UpdateTarget with the IDataTarget. UpdateTarget moves the change
 * listener from the old target to the new one and passes the current value to
 * SetValueWithoutNotify. Later property changes arrive through ValueChangedHandler. Subclasses
 * call SetValueFromString to send user edits the other way, as strings.
 */
using IxsaRa.UI;
using TelneMex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    public class Bind_to_TargetProperty_Base : MonoBehaviour
    {
        protected IDataTarget editor;
        protected PropertyObject target;
        public string propertyName;

        protected virtual void Awake()
        {
            editor = GetComponentInParent<IDataTarget>();
            if (editor == null)
            {
                Debug.LogError("PropertyEditor needs an EditorTarget component on some parent");
                return;
            }
            editor.OnTarget(UpdateTarget);
        }

        protected void UpdateTarget(PropertyObject _target)
        {
            // Uses Unity's object truth test, so a destroyed old target is skipped as well as a
            // null one.
            if (target)
            {
                target.RemovePropertyValueChangedListener(propertyName, ValueChangedHandler);
            }
            // A null target only detaches the listener; the field keeps its previous reference.
            if (_target != null)
            {
                target = _target;
                target.AddPropertyValueChangedListener(propertyName, ValueChangedHandler);
                string value = target.GetPropertyValueAsString(propertyName);
                SetValueWithoutNotify(value);
            }
        }


        protected virtual void OnDestroy()
        {
            if (target)
            {
                target.RemovePropertyValueChangedListener(propertyName, ValueChangedHandler);
            }
        }

        protected void ValueChangedHandler()
        {
            string value = target.GetPropertyValueAsString(propertyName);
            SetValueWithoutNotify(value);
        }
        /// <summary>
        /// Hook for subclasses to display a value; the base ignores it.
        /// </summary>
        protected virtual void SetValueWithoutNotify(string value) { }

        protected void SetValueFromString(string value)
        {
            if (editor == null)
            {
                Debug.LogError("No Editor");
                return;
            }
            if (editor.GetTarget() == null)
            {
                Debug.Log("No Editor target");
                return;
            }
            // Writes only when the string differs, so echoing the current value back causes no
            // ownership change and no property write.
            if (editor.GetTarget().GetPropertyValueAsString(propertyName) != value)
            {
                NetworkObject networkObject = editor.GetTarget().GetComponent<NetworkObject>();
                if (networkObject != null)
                {
                    networkObject.TakeOwnership();
                }
                editor.GetTarget().SetPropertyValueFromString(propertyName, value);
            }
        }

    }
}
