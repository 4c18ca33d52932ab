/*
 * Base for components that keep a Vector3Value input in step with one Vector3 aspect of the target
 * transform; subclasses pick the aspect through GetVector3Value and UpdateVector3Value. Awake
 * finds the parent IDataTarget, subscribes to local edits and waits for a target. After that,
 * Update polls the transform each frame and copies any change into the input without notify.
 * UpdateValue writes user edits back, taking network ownership first.
 */
using IxsaRa.UI;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(Vector3Value))]
    public abstract class Bind_Vector3Value_to_Transform_Base : MonoBehaviour
    {
        protected IDataTarget editor;
        protected Vector3Value input;
        protected Transform targetTransform;
        protected Vector3 lastValue;

        protected abstract void UpdateVector3Value(Transform target, Vector3 value);
        protected abstract Vector3 GetVector3Value(Transform target);

        protected virtual void Awake()
        {
            editor = GetComponentInParent<IDataTarget>();
            if (editor == null)
            {
                Debug.LogError("TransformEditor needs an EditorTarget component on some parent");
                return;
            }
            input = GetComponent<Vector3Value>();
            input.onValueChangedLocally.AddListener(UpdateValue);
            
            // Null targets are ignored here, so targetTransform keeps the last non-null transform
            // it was given.
            editor.OnTarget((target) => {
                if(target != null) {
                    targetTransform = target.transform;
                    Vector3 value = GetVector3Value(targetTransform);   
                    SetInitialValue(value);
                }
            });
        }

        private void OnDestroy() {
            input.onValueChangedLocally.RemoveListener(UpdateValue);
        }

        private void Update(){
            if( targetTransform == null ){ return; }
            Vector3 value = GetVector3Value(targetTransform);
            // lastValue holds what was last pushed to the input, so the fields are only rewritten
            // when the transform actually changed.
            if(value != lastValue) {
                input.SetValueWithoutNotify(value);
                lastValue = value;
            }
        }

        protected virtual void SetInitialValue(Vector3 value) {
            input.SetValueWithoutNotify(value);
            lastValue = value;
        }

        protected void UpdateValue(Vector3 value) {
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
            // Ownership is taken only if the target has a NetworkObject; a target without one is
            // written directly.
            NetworkObject networkObject = editor.GetTarget().GetComponent<NetworkObject>();
            if (networkObject != null) {
                networkObject.TakeOwnership();
            }
            // lastValue is not updated here, so the next Update sees the new transform value and
            // pushes it back into the fields without notify.
            UpdateVector3Value(editor.GetTarget().transform, value);
        }
    }
}
