/*
 * Makes a networked object draggable and able to dock into slots that the dragging manager looks
 * up by the IDs in targetPoseIDs. When a drag starts, the object leaves any slot it occupies, is
 * reparented under a loader, switches physics off and shows a preview at the nearest unlocked
 * slot. While the object is dragged, each frame moves that preview and tints it by whether a slot
 * is within tolerance. On release the object snaps into a slot in tolerance, or else is reparented
 * and gets physics back. The owner stores the starting pose and parent in non-persistent network
 * properties once ready, and ResetDragHandle restores them.
 */
using TelneMex;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.GLoD;

namespace IxsaRa.Core {
    public class DragHandle : NetworkVisualObject {
        /// <summary>
        /// Key under which the dragging manager reports the slot this object occupies; also
        /// appended to the name of the default preview object.
        /// </summary>
        public string objectId = "";
        public string previewObjectId = "";
        /// <summary>
        /// Position tolerance for docking, compared against the distance between the offset point
        /// and the slot origin in world units.
        /// </summary>
        public float maxTransDelta = 0.1F;
        /// <summary>
        /// Rotation tolerance in degrees, because Quaternion.ToAngleAxis yields degrees. A slot
        /// docks only when both this and maxTransDelta are met.
        /// </summary>
        public float maxRotDelta = 10F;
        public List<int> targetPoseIDs = new List<int>();
        /// <summary>
        /// Together with rotOffset, this defines the docking point in the object's local frame;
        /// that point, not the pivot, is measured against slots.
        /// </summary>
        public Vector3 posOffset = Vector3.zero;
        public Vector3 rotOffset = Vector3.zero;
        /// <summary>
        /// When false, ResetDragHandle returns at once and the object stays where it is.
        /// </summary>
        public bool resetSupportedFlag = true;
        /// <summary>
        /// Alpha 0.4 keeps the preview translucent; green means the slot is within tolerance and
        /// red means it is out of range.
        /// </summary>
        private Color inDockingSlotProximityColor = new Color(0F, 1F, 0F, 0.4F);
        private Color outsideDockingSlotProximityColor = new Color(1F, 0F, 0F, 0.4F);
        private bool isDraggedFlag = false;

        /// <summary>
        /// If set when a release finds no slot, this takes precedence over the loader parents as
        /// the new parent.
        /// </summary>
        [HideInInspector]
        public GameObject onReleaseParentObject;

        /// <summary>
        /// Slot the preview is currently parented to; only meaningful while dragging and cleared on
        /// release.
        /// </summary>
        NetworkDockingSlot activeDockingSlot = null;
        /// <summary>
        /// Stays null until InitDockingPreviewObject succeeds, which needs at least one target ID;
        /// all preview helpers return early while it is null.
        /// </summary>
        GameObject dockingPreviewObject = null;

        // Utility Properties
        private NetworkProperty<SimpleTransform> initialTransform;
        private NetworkObjectReferenceProperty initialParent;

        protected override void Awake() {
            base.Awake();

            // The property is built with ApplyInitialTransform as its callback. It is
            // non-persistent, so a stored pose is not kept as persistent state.
            AddProperty("initialTransform", initialTransform = new NetworkProperty<SimpleTransform>(ApplyInitialTransform));
            initialTransform.isPersistent = false;

            AddProperty("initialParent", initialParent = new NetworkObjectReferenceProperty(this));
            initialParent.isPersistent = false;

            // Physics stays off until readiness is known, so a non-owner never simulates the body.
            // Only the owner turns it back on below.
            EnableObjectPhysics(false);

            WhenReady(() => {
                if (IsOwnedByMe()) {
                    SaveInitialTransformAndParent();
                    EnableObjectPhysics(true);
                }
            });

            // Losing ownership makes the body kinematic again, so only one peer drives its
            // physics.
            ownershipChange.AddListener(OnOwnershipChange);
        }

        protected override void Start() {
            base.Start();

            // The manager may be missing here, but later docking queries dereference it without a
            // check and need it to exist.
            if (ObjectDraggingManager.instance != null) {
                ObjectDraggingManager.instance.RegisterDragHandle(this);
            }

            // Creates no preview when targetPoseIDs is empty; AddDockingSlot calls this again once
            // an ID is added.
            InitDockingPreviewObject();
        }

        protected override void OnDestroy() {
            if(ObjectDraggingManager.instance!=null)
                ObjectDraggingManager.instance.DeregisterDragHandle(this);

            // The preview is created by this handle, so it is destroyed with it.
            if (dockingPreviewObject != null)
                Destroy(dockingPreviewObject);

            base.OnDestroy();
        }

        protected override void Update() {
            // The preview is refreshed before base.Update runs each frame.
            UpdateDockingSlotPreviewVisualization();

            base.Update();
        }

        // Set active docking slot visualization color and state
        private void UpdateDockingSlotPreviewVisualization() {
            if (!isDraggedFlag)
                return;
            if (dockingPreviewObject == null)
                return;

            // Update position of viz object
            NetworkDockingSlot tempDockingSlot = GetClosestDockingSlotInRange(float.MaxValue, float.MaxValue);
            if (tempDockingSlot != null && activeDockingSlot != tempDockingSlot) {
                activeDockingSlot = tempDockingSlot;
                SetDockingPreviewObjectParent(activeDockingSlot);
            }

            // This second query applies the real tolerances. Green only shows if the in-range
            // winner is the slot the preview sits on. If the two queries pick different slots, the
            // color is left as it was.
            tempDockingSlot = GetClosestDockingSlotInRange(maxTransDelta, maxRotDelta);
            if (tempDockingSlot != null) {
                if (tempDockingSlot == activeDockingSlot) {
                    SetDockingPreviewObjectColor(inDockingSlotProximityColor);
                }
            } else {
                if (activeDockingSlot != null) {
                    SetDockingPreviewObjectColor(outsideDockingSlotProximityColor);
                }
            }
        }

        /// <summary>
        /// Duplicate IDs are ignored, so each slot is considered once.
        /// </summary>
        public void AddDockingSlot(int id) {
            if (!targetPoseIDs.Contains(id))
                targetPoseIDs.Add(id);
            InitDockingPreviewObject();
        }

        public bool IsDockingSlotLocked() {
            // Objects without network registration cannot be locked through a slot and report
            // false.
            if (registrationMode == NetworkRegistrationMode.NoNetworkObject) return false;
            NetworkDockingSlot usedDockingSlot = ObjectDraggingManager.instance.GetUsedNetworkDockingSlot(objectId);
            if (usedDockingSlot != null) {
                if (usedDockingSlot.GetLockedState()) {
                    return true;
                }
            }
            return false;
        }

        private void OnOwnershipChange() {
            if (!IsOwnedByMe()) {
                EnableObjectPhysics(false);
            }
        }

        public bool TryLockObject() {
            // Without network registration there is nothing to lock, so the drag is allowed.
            if(registrationMode == NetworkRegistrationMode.NoNetworkObject)
                return true;
            return Lock();
        }

        public bool IsDragged() {
            return isDraggedFlag;
        }

        public void OnDraggingStartStopEvent(bool flag) {
            isDraggedFlag = flag;
            if (flag) {// Drag Start
                // Perform check if dragged and if draged undock from occupied dockingslot
                NetworkDockingSlot usedDockingSlot = ObjectDraggingManager.instance.GetUsedNetworkDockingSlot(objectId);
                if (usedDockingSlot != null) {
                    usedDockingSlot.SetDockedObjectId("");
                }

                // A RalbeTorNexus component is checked before GLoDObject. An object with neither
                // keeps its current parent while dragged.
                if (gameObject.GetComponent<Galdatec.RalbeTorNexus.RalbeTorNexusObject>() != null) {
                    SetParent(NexusLoaderManager.instance.GetComponent<NetworkHierarchyObject>(), true);
                } else if (gameObject.GetComponent<GLoDObject>() != null) {
                    SetParent(GLoDLoaderManager.instance.GetComponent<NetworkHierarchyObject>(), true);
                }

                // The default unlimited tolerances pick any unlocked target slot, so the preview
                // appears even when the object starts far from all slots.
                activeDockingSlot = GetClosestDockingSlotInRange();
                if (activeDockingSlot != null) {
                    // Draging outside of docking slot -> spawn visualization object
                    EnableDockingPreviewObject(true);
                    SetDockingPreviewObjectParent(activeDockingSlot);
                }

                // Physics is switched off during the drag so gravity and collisions do not fight
                // the drag motion.
                EnableObjectPhysics(false);
            } else {// Drag End
                // Docking is only attempted when a preview exists, that is, when target IDs were
                // given. Otherwise release just turns physics back on where the object is.
                if (dockingPreviewObject != null) {
                    NetworkDockingSlot dockingSlot = GetClosestDockingSlotInRange(maxTransDelta, maxRotDelta);
                    if (dockingSlot == null) {
                        Debug.Log("No Docking Slot in Range! " + gameObject.name);
                    } else {
                        Debug.Log($"Closest Docking Slot <{dockingSlot.slotId}> ('{dockingSlot.slotName}') in range!");
                    }

                    if (dockingSlot != null) {
                        AttachObjectToDockingSlot(dockingSlot);
                    } else {
                        // Parent precedence on a release without a slot is onReleaseParentObject,
                        // then the RalbeTorNexus loader, then the GLoD loader.
                        if(onReleaseParentObject != null)
                            SetParent(onReleaseParentObject.GetComponent<NetworkScenegraphObject>(), true);
                        else if (gameObject.GetComponent<Galdatec.RalbeTorNexus.RalbeTorNexusObject>() != null) {
                            SetParent(NexusLoaderManager.instance.GetComponent<NetworkHierarchyObject>(), true);
                        } else if (gameObject.GetComponent<GLoDObject>() != null) {
                            SetParent(GLoDLoaderManager.instance.GetComponent<NetworkHierarchyObject>(), true);
                        }
                        EnableObjectPhysics(true);
                    }

                    // Hide visualization
                    if (activeDockingSlot != null) {
                        EnableDockingPreviewObject(false);
                        activeDockingSlot = null;
                    }
                } else {
                    EnableObjectPhysics(true);
                }
            }
        }

        public void AttachObjectToDockingSlot(NetworkDockingSlot ds) {
            // Apply offset_matrix.inverse * local_position
            Matrix4x4 inverseOffset = (Matrix4x4.Translate(posOffset) * Matrix4x4.Rotate(Quaternion.Euler(rotOffset))).inverse;
            transform.localPosition = inverseOffset.GetPosition();
            transform.localRotation = inverseOffset.rotation;

            SetParent(ds, false);

            // Set Object id in docking slot (mandatory because this callback is also triggered through scripts
            if (GetComponent<TelneMex.Fixture>() != null) {
                ds.SetDockedObjectId(GetComponent<TelneMex.Fixture>().name);
            }
            // Docked objects stay kinematic with mesh colliders off until dragged out or reset.
            EnableObjectPhysics(false);
        }

        private void EnableObjectPhysics(bool flag) {
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb != null) {
                // Kinematic is the inverse of the flag. Gravity and the mesh colliders follow the
                // flag directly.
                rb.isKinematic = !flag;
                rb.useGravity = flag;
                if (flag) {
                    // Reset velocities
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                // Passing true includes inactive children. Only MeshColliders are toggled; other
                // collider types keep their state.
                MeshCollider[] meshColliders = rb.gameObject.GetComponentsInChildren<MeshCollider>(true);
                foreach (MeshCollider mc in meshColliders) {
                    mc.enabled = flag;
                }
            }
        }

        /// <summary>
        /// Two passes: first collect unlocked slots within both tolerances and record the smallest
        /// distance over those candidates; then among candidates within 5% of that distance, pick
        /// the one with the smallest angle. Example: nearest slot at 0.10, a candidate at 0.104
        /// qualifies, one at 0.106 does not. Returns null when no slot passes.
        /// </summary>
        private NetworkDockingSlot GetClosestDockingSlotInRange(float maxTransDelta=float.MaxValue, float maxRotDelta=float.MaxValue) {
            NetworkDockingSlot dockingSlotRes = null;
            float minTransDelta = float.MaxValue;
            float minRotDelta = float.MaxValue;
            List<NetworkDockingSlot> dockingSlotsCandidates = new List<NetworkDockingSlot>();
            // Locked slots are skipped entirely, so a slot held by another user never becomes a
            // candidate.
            foreach (NetworkDockingSlot ds in ObjectDraggingManager.instance.GetDockingSlotsByIDs(targetPoseIDs)) {
                if (ds.GetLockedState())
                    continue;

                Matrix4x4 tdsLocalToWorld = ds.transform.localToWorldMatrix;
                Matrix4x4 objLocalToWorld = transform.localToWorldMatrix;
                // Both passes measure the offset docking point rather than the object's pivot.
                objLocalToWorld = objLocalToWorld * Matrix4x4.Translate(posOffset) * Matrix4x4.Rotate(Quaternion.Euler(rotOffset));
                Vector3 objPos = objLocalToWorld.GetPosition();
                Vector3 tdsPos = tdsLocalToWorld.GetPosition();

                // Compute distance
                Vector3 tempDelta = objPos - tdsPos;
                float tempTransDelta = tempDelta.magnitude;

                // Compute rotational delta
                // Compute relative transform of source wrt target
                Quaternion tempQuat = (Matrix4x4.Inverse(objLocalToWorld) * Matrix4x4.Rotate(tdsLocalToWorld.rotation)).rotation;
                float tempAngle = 0f;
                Vector3 tempAxis = Vector3.zero;
                tempQuat.ToAngleAxis(out tempAngle, out tempAxis); // angle and axis of relative transform

                // Assessing delta of objectToMove wrt to reconstructionAlignmentPose, rotation first
                // Only in-range slots update minTransDelta, so the 5% baseline comes from candidates.
                if(tempTransDelta <= maxTransDelta && tempAngle <= maxRotDelta) {
                    minTransDelta = Mathf.Min(minTransDelta, tempTransDelta);
                    dockingSlotsCandidates.Add(ds);
                }
            }

            // The candidate with the smallest distance always satisfies the 5% test, so the result
            // is non-null whenever any candidate exists. Example: candidates at 0.100 m with 8°
            // and 0.103 m with 2° give the second one.
            foreach(NetworkDockingSlot ds in dockingSlotsCandidates) {
                Matrix4x4 tdsLocalToWorld = ds.transform.localToWorldMatrix;
                Matrix4x4 objLocalToWorld = transform.localToWorldMatrix;
                objLocalToWorld = objLocalToWorld * Matrix4x4.Translate(posOffset) * Matrix4x4.Rotate(Quaternion.Euler(rotOffset));
                Vector3 objPos = objLocalToWorld.GetPosition();
                Vector3 tdsPos = tdsLocalToWorld.GetPosition();

                // Compute distance
                Vector3 tempDelta = objPos - tdsPos;
                float tempTransDelta = tempDelta.magnitude ;

                // Compute rotational delta
                // Compute relative transform of source wrt target
                Quaternion tempQuat = (Matrix4x4.Inverse(objLocalToWorld) * Matrix4x4.Rotate(tdsLocalToWorld.rotation)).rotation;
                float tempAngle = 0f;
                Vector3 tempAxis = Vector3.zero;
                tempQuat.ToAngleAxis(out tempAngle, out tempAxis); // angle and axis of relative transform

                // Assessing delta of objectToMove wrt to reconstructionAlignmentPose, rotation first
                if (tempTransDelta <= minTransDelta * 1.05F && tempAngle < minRotDelta) {
                    minRotDelta = tempAngle;
                    dockingSlotRes = ds;
                }
            }

            return dockingSlotRes;
        }

        public void ResetDragHandle() {
            if (!resetSupportedFlag)
                return;

            // Free up occupied docking slot before resetting - if applicable
            NetworkDockingSlot usedDockingSlot = ObjectDraggingManager.instance.GetUsedNetworkDockingSlot(gameObject.name);
            if (usedDockingSlot != null) {
                usedDockingSlot.TakeOwnership();
                usedDockingSlot.SetDockedObjectId("");
            }

            // Enable position tracking & enable physics
            TakeOwnership();

            // If no pose was stored, the property is null and identity is used, which puts the
            // object at its parent's origin with unit scale.
            Matrix4x4 initialTransform = GetInitialTransform();
            transform.localPosition = initialTransform.GetPosition();
            transform.localRotation = initialTransform.rotation;
            transform.localScale = initialTransform.lossyScale;
            // Physics is enabled before the parent is applied. A slot parent then turns it off
            // again through AttachObjectToDockingSlot.
            EnableObjectPhysics(true);

            // Apply initial parent
            NetworkObject initialLocalParent = GetInitialParent();
            if(initialLocalParent != null) {
                // An exact type comparison is used, so only an exact NetworkDockingSlot is docked
                // with the offset pose. Any other parent is set directly.
                if (initialLocalParent.GetType() == typeof(NetworkDockingSlot)) {
                    AttachObjectToDockingSlot((NetworkDockingSlot)initialLocalParent);
                } else {
                    SetParent(initialLocalParent, false);
                }
            }

            Debug.Log("ResetDragHandle: " + gameObject.name + " | " + initialTransform.GetPosition() + " | " + initialLocalParent);
        }

        private void InitDockingPreviewObject() {
            if (dockingPreviewObject != null)
                return;

            // Only init preview if docking slot exist
            if (targetPoseIDs.Count == 0) {                
                return;
            }

            // An empty or whitespace previewObjectId uses the bundled DockingSlotVis resource.
            // Only its root is moved to the Ignore Raycast layer.
            if (string.IsNullOrWhiteSpace(previewObjectId)) {
                dockingPreviewObject = Instantiate(Resources.Load("DockingSlotVis", typeof(GameObject))) as GameObject;
                dockingPreviewObject.name += "_" + objectId;
                dockingPreviewObject.transform.SetParent(ObjectDraggingManager.instance.transform, false);
                dockingPreviewObject.layer = LayerMask.NameToLayer("Ignore Raycast");
                dockingPreviewObject.transform.localScale = new Vector3(0.1F, 0.1F, 0.1F);

                // Add O&I track
                dockingPreviewObject.AddComponent<DefaultTrimeshVisualizationManager>();
                // The preview is parented under the GLoD loader and forced invisible until a drag
                // shows it.
                NetworkVisualObject networkComponent = ObjectDraggingManager.instance.AddNetworkVisualObject(dockingPreviewObject);
                if (networkComponent != null) {
                    networkComponent.SetParent(GLoDLoaderManager.instance.GetComponent<NetworkHierarchyObject>(), false);
                    networkComponent.SetVisibility(IObjectVisualizationManager.Visibility.ForceOff);
                }
            } else {
                // The referenced fixture arrives through a callback, so dockingPreviewObject stays
                // null until it fires.
                Fixture.Reference(previewObjectId, (IFixture fixture) => {
                    dockingPreviewObject = fixture.gameObject;
                    NetworkVisualObject networkComponent = dockingPreviewObject.GetComponent<NetworkVisualObject>();
                    if (networkComponent != null) {
                        networkComponent.SetParent(GLoDLoaderManager.instance.GetComponent<NetworkHierarchyObject>(), false);
                        networkComponent.SetVisibility(IObjectVisualizationManager.Visibility.ForceOff);
                        networkComponent.SetRenderMode(IObjectVisualizationManager.RenderMode.Transparent);
                    }

                    // The same inverse offset as in AttachObjectToDockingSlot, so under a slot the
                    // preview shows where the object would sit.
                    Matrix4x4 inverseOffset = (Matrix4x4.Translate(posOffset) * Matrix4x4.Rotate(Quaternion.Euler(rotOffset))).inverse;
                    dockingPreviewObject.transform.localPosition = inverseOffset.GetPosition();
                    dockingPreviewObject.transform.localRotation = inverseOffset.rotation;

                    // Every child is excluded from raycasts so the preview cannot block drag hits
                    // on the real object.
                    SetIgnoreRaycastLayerRecursive(dockingPreviewObject);
                });
            }            
        }

        // Properties: currently changing visibility
        private void EnableDockingPreviewObject(bool flag) {
            if (dockingPreviewObject == null)
                return;

            NetworkVisualObject networkComponent = dockingPreviewObject.GetComponent<NetworkVisualObject>();
            if (networkComponent == null)
                return;
            if(flag) {
                // The preview is shown only if ownership succeeds. Hiding is unconditional.
                if (networkComponent.TakeOwnership()) {
                    networkComponent.SetVisibility(IObjectVisualizationManager.Visibility.ForceOn);
                }
            } else {
                networkComponent.SetVisibility(IObjectVisualizationManager.Visibility.ForceOff);
            }
        }

        /// <summary>
        /// Recursion covers the whole hierarchy, unlike the single-layer assignment for the default
        /// preview.
        /// </summary>
        internal static void SetIgnoreRaycastLayerRecursive(GameObject entry) {
            entry.layer = LayerMask.NameToLayer("Ignore Raycast");
            foreach (Transform transform in entry.transform) {
                SetIgnoreRaycastLayerRecursive(transform.gameObject);
            }
        }

        private void SetDockingPreviewObjectParent(NetworkObject parent) {
            if (dockingPreviewObject == null)
                return;
            NetworkVisualObject networkComponent = dockingPreviewObject.GetComponent<NetworkVisualObject>();
            if (networkComponent == null)
                return;
            // Ownership is taken before reparenting the shared preview object.
            networkComponent.TakeOwnership();
            networkComponent.SetParent(parent, false);
        }

        private void SetDockingPreviewObjectColor(Color color) {
            if (dockingPreviewObject == null)
                return;
            NetworkVisualObject networkComponent = dockingPreviewObject.GetComponent<NetworkVisualObject>();
            // Without a NetworkVisualObject the color request is silently dropped.
            if (networkComponent != null)
                networkComponent.SetColorOverride(color);
        }

        private void SetInitialTransform(Transform transform1) {
            GLoDObject glObj = gameObject.GetComponent<GLoDObject>();
            if (glObj != null) {
                // This is required because GL deployer script sometimes creates a temporary transformation that we must ignore in our initial transform capturing
                lock (glObj) {
                    TakeOwnership();
                    initialTransform.SetIfChanged(new SimpleTransform(transform1));
                }
            } else {
                TakeOwnership();
                initialTransform.SetIfChanged(new SimpleTransform(transform1));
            }
        }

        private void ApplyInitialTransform(SimpleTransform transform) {
            // Only the stored position is passed on; rotation and scale are not used here. Objects
            // without a HomePositionStateObserver ignore the callback.
            HomePositionStateObserver homePosStateObserver = gameObject.GetComponent<HomePositionStateObserver>();
            if (homePosStateObserver != null) {
                homePosStateObserver.SetInitialPos(transform.position);
            }            
        }

        /// <summary>
        /// Composes the stored position, rotation and scale into one matrix that ResetDragHandle
        /// decomposes again.
        /// </summary>
        private Matrix4x4 GetInitialTransform() {
            SimpleTransform returnValue = initialTransform.Get();
            if (returnValue == null) {
                return Matrix4x4.identity;
            }
            return Matrix4x4.TRS(returnValue.position, returnValue.rotation, returnValue.scale);
        }

        public void GetAndSetInitialNetworkParent() {
            // Only the owner records the parent, and only if the parent has a NetworkObject.
            // Otherwise the stored parent is left untouched.
            if (IsOwnedByMe() && transform.parent != null) {
                NetworkObject no = transform.parent.gameObject.GetComponent<NetworkObject>();
                if (no != null) {
                    SetInitialParent(no);
                }
            }
        }

        private void SetInitialParent(NetworkObject no) {
            // SetIfChanged is used, so repeated saves with the same parent keep the stored value
            // unchanged.
            initialParent.SetIfChanged(no);
        }

        private NetworkObject GetInitialParent() {
            return initialParent.Get();
        }

        public void SaveInitialTransformAndParent() {
            // Non-owners do nothing, so only the owner writes the initial pose and parent.
            if (IsOwnedByMe()) {
                SetInitialTransform(transform);
                GetAndSetInitialNetworkParent();
            }
        }

        private void OnReadyEvent() {
            SaveInitialTransformAndParent();
        }
    }
}
