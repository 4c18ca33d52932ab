/*
 * Network-synced docking slot that shares the ID of the docked object and a locked flag through
 * two network properties. Once the object is ready, the owner publishes the inspector's
 * dockedObject value. Start registers the slot with ObjectDraggingManager under slotName and
 * applies the configured local transform; OnDestroy deregisters it and, if set to, resets the drag
 * handles below it.
 */
using TelneMex;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Core
{
    /// <summary>
    /// Handles docking a model.
    /// </summary>
    public class NetworkDockingSlot : NetworkScenegraphObject
    {
        public int slotId;
        public string slotName;
        public string groupId;
        /// <summary>
        /// pos, rot and scale are applied once in Start as local values, with rot as Euler angles
        /// in degrees.
        /// </summary>
        public Vector3 pos;
        public Vector3 rot;
        public Vector3 scale;
        public bool keepDockedObjectOnDestroy = true;

        /// <summary>
        /// Initial docked ID, published only by the owner when the object becomes ready.
        /// </summary>
        public string dockedObject = "";

        public UnityEvent<string> onDockedObjectIdChanged = new UnityEvent<string>();

        private NetworkProperty<string> dockedObjectId;
        private NetworkProperty<bool> lockedState;

        protected override void Awake()
        {
            // ApplyDockedObjectId is the callback handed to the property, so it runs whenever the
            // property applies a docked ID.
            AddProperty("dockedObjectId", dockedObjectId = new NetworkProperty<string>(ApplyDockedObjectId));
            AddProperty("lockedState", lockedState = new NetworkProperty<bool>(ApplyLockedState));
            
            WhenReady(() =>
            {
                // Only the owner publishes the initial ID, so other clients do not overwrite the
                // shared value with their own inspector values.
                if (IsOwnedByMe())
                {
                    SetDockedObjectId(dockedObject);
                }
            });

            base.Awake();
        }

        protected override void Start()
        {
            // slotName is the key the manager uses both here and in OnDestroy.
            ObjectDraggingManager.instance.RegisterNetworkDockingSlot(slotName, this);

            transform.localPosition = pos;
            transform.localRotation = Quaternion.Euler(rot);
            transform.localScale = scale;

            base.Start();
        }

        protected override void OnDestroy()
        {
            ObjectDraggingManager.instance.DeregisterNetworkDockingSlot(slotName);
            
            // Resets every DragHandle below the slot before the slot is removed.
            if (keepDockedObjectOnDestroy)
            {
                DockedObjectsReset();
            }

            base.OnDestroy();
        }

        public void DockedObjectsReset()
        {
            DragHandle[] handles = GetComponentsInChildren<DragHandle>();
            foreach (DragHandle handle in handles)
            {
                handle.ResetDragHandle();
            }
        }

        public void SetParent(GameObject parent)
        {
            // worldPositionStays is false, so the slot keeps its local pos, rot and scale relative
            // to the new parent.
            transform.SetParent(parent.transform, false);
        }

        public void SetTransform(Vector3? pos = null, Vector3? rot = null, Vector3? scale = null)
        {
            // Arguments left null keep their current value; for example SetTransform(rot: new
            // Vector3(0, 90, 0)) changes only the rotation.
            if (pos != null)
            {
                this.transform.localPosition = (Vector3)pos;
            }

            if (rot != null)
            {
                this.transform.localRotation = Quaternion.Euler((Vector3)rot);
            }

            if (scale != null)
            {
                this.transform.localScale = (Vector3)scale;
            }
        }

        public void SetDockedObjectId(string id)
        {
            // Ownership is taken first so this client is allowed to write the property.
            if (!IsOwnedByMe())
            {
                TakeOwnership();
            }

            dockedObjectId.SetIfChanged(id);

            // The local event fires on every call, even when SetIfChanged found the same value and
            // changed nothing.
            onDockedObjectIdChanged.Invoke(id);
        }

        private void ApplyDockedObjectId(string id)
        {
            // A null, empty or whitespace ID means the slot was emptied, so the detach sound
            // plays; any other ID plays the attach sound.
            if (string.IsNullOrWhiteSpace(id))
            {
                DockingAudioHandler.instance.PlayDeattachClip();
            }
            else
            {
                DockingAudioHandler.instance.PlayAttachClip();
            }
        }

        public string GetDockedObjectId()
        {
            return dockedObjectId.Get();
        }

        public void SetLockedState(bool flag)
        {
            if (!IsOwnedByMe())
            {
                TakeOwnership();
            }

            lockedState.SetIfChanged(flag);
        }

        private void ApplyLockedState(bool flag)
        {
        }

        public bool GetLockedState()
        {
            return lockedState.Get();
        }
    }
}
