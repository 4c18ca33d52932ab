/*
 * Opens a single editor instance for this object's PropertyObject. The first call instantiates
 * EditorPrefab as a child, relays its ObjectDataTarget's updates through targetUpdatedEvent, and
 * points that target at this object. Later calls return the same instance.
 */
using IxsaRa.UI;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;

namespace IxsaRa.UI
{
    [RequireComponent(typeof(PropertyObject))]
    public class EditableBehaviour : MonoBehaviour, IEditable
    {
        public GameObject EditorPrefab;
        GameObject editor;

        public UnityEvent<PropertyObject> targetUpdatedEvent;

        public GameObject OpenEditor()
        {
            if (EditorPrefab == null)
            {
                Debug.LogWarning("EditableBehaviour needs an EditorPrefab set");
                return null;
            }

            if (editor != null)
            {
                return editor;
            }
            // Parented to this object's transform, so the editor moves with it and is destroyed
            // with it.
            editor = GameObject.Instantiate(EditorPrefab, gameObject.transform);
            var editTarget = editor.GetComponent<ObjectDataTarget>();
            if (editTarget == null)
            {
                throw new System.Exception("EditableBehaviour.EditorPrefab needs an ObjectDataTarget component");
            }
            var target = GetComponent<PropertyObject>();
            
            // Subscribed before SetTarget so that the initial target already passes through
            // targetUpdatedEvent.
            editTarget.targetUpdated.AddListener(targetUpdatedEvent.Invoke);

            editTarget.SetTarget(target);
            return editor;
        }
    }
}
