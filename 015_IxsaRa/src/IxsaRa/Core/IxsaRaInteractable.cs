/*
 * Base for objects that a tool can pick up and drag. ActivateDragging(true) passes the enabled,
 * docking-slot and network-lock checks, then records the attachment root and contact offset, sets
 * the dragged flag and raises draggingStartStopEvent. ActivateDragging(false) hands back the
 * tool's UI raycast state, releases the network lock and raises the event with false. Each Update
 * calls the abstract UpdateDraggingTransform, which subclasses use to move the object while the
 * flag is set. Start must have run first, since it fills dragHandle and networkObject.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.Core
{
    public abstract class IxsaRaInteractable : MonoBehaviour
    {
        /// <summary>
        /// While false, ActivateDragging returns at once for both start and stop requests.
        /// </summary>
        protected bool enabledFlag = true;
        protected bool isDraggedFlag = false;
        /// <summary>
        /// The tool's UI raycast state, captured at drag start and handed back to the tool at drag
        /// stop.
        /// </summary>
        protected bool intersectWithUI = false;
        protected ToolBaseClass tool;
        /// <summary>
        /// Contact point minus object position, turned into the object's rotation frame; e.g. an
        /// object at (1,0,0) with no rotation and a contact at (1.5,0,0) gives (0.5,0,0).
        /// </summary>
        protected Vector3 contactOffset;

        [HideInInspector]
        public GameObject attachmentRoot;

        public DragHandle dragHandle;
        public TelneMex.NetworkObject networkObject;

        public UnityEvent<bool> draggingStartStopEvent = new UnityEvent<bool>();

        protected virtual void Start()
        {
            // Replaces whatever the inspector held with components on this same GameObject; either
            // may be null, and each use checks for that.
            dragHandle = GetComponent<DragHandle>();
            networkObject = GetComponent<TelneMex.NetworkObject>();
        }

        private void Update()
        {
            UpdateDraggingTransform();
        }

        public virtual void ActivateDragging(bool flag, GameObject attachmentRoot = null, Vector3? contactPos = null, ToolBaseClass tool = null)
        {
            if (!enabledFlag)
            {
                return;
            }
            
            // A request matching the current state is ignored, so a second start or stop does
            // nothing.
            if (flag == isDraggedFlag)
            {
                return;
            }
            
            if (flag)
            {
                this.tool = tool;
                intersectWithUI = tool.GetUIRaycast();
                // Started by name so that the abort branches below can stop it by the same name
                // before it switches the UI raycast off.
                StartCoroutine("StopUIIntersection");

                // These aborts stop the pending coroutine, so UI raycast stays on when no drag
                // begins.
                if (dragHandle != null
                    && dragHandle.IsDockingSlotLocked())
                {
                    Debug.Log("Object is grabbed from a locked docking slot -> abort");
                    StopCoroutine("StopUIIntersection");
                    return;
                }

                if (networkObject != null
                    && !networkObject.Lock())
                {
                    Debug.Log("Object is locked by an other network user -> abort");
                    StopCoroutine("StopUIIntersection");
                    return;
                }

                // Without both values no drag starts and the network lock is released.
                if (attachmentRoot != null
                    && contactPos != null)
                {
                    this.attachmentRoot = attachmentRoot;
                    isDraggedFlag = true;

                    draggingStartStopEvent.Invoke(isDraggedFlag);
                }
                else
                {
                    if (networkObject != null)
                    {
                        networkObject.Unlock();
                    }
                    StopCoroutine("StopUIIntersection");
                    return;
                }

                contactOffset = contactPos.Value - transform.position;
                contactOffset = Quaternion.Inverse(transform.rotation) * contactOffset;
            }
            else
            {
                if (this.tool != null)
                {
                    this.tool.EnableUIRaycast(intersectWithUI);
                    this.tool = null;
                }

                if (networkObject != null)
                {
                    networkObject.Unlock();
                }

                isDraggedFlag = false;

                draggingStartStopEvent.Invoke(isDraggedFlag);
            }
        }

        protected abstract void UpdateDraggingTransform();

        public void SetEnabledFlag(bool flag)
        {
            enabledFlag = flag;
        }

        public bool GetIsDragged()
        {
            return isDraggedFlag;
        }

        /// <summary>
        /// After 0.1 seconds, switches off the tool's UI raycast, unless the tool reference is null
        /// or destroyed by then.
        /// </summary>
        protected IEnumerator StopUIIntersection()
        {
            yield return new WaitForSeconds(0.1f);

            if (tool)
            {
                tool.EnableUIRaycast(false);
            }
        }
    }
}
