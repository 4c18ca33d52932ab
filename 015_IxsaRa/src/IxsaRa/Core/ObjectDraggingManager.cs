/*
 * Turns loaded scene objects into networked, draggable or display-only objects, driven by the
 * active scene description. When a loader reports a batch, each object whose name matches a
 * draggable entry gets a DragHandle once Fixture.Reference resolves its id, plus a ray
 * interactable with limits, an XR grab interactable, or both; unmatched objects get a
 * server-driven NetworkVisualObject. Init requests reparenting of configured children, creates
 * docking slots from target poses, and may tie the physics step to the display refresh rate. A
 * handle list and a keyed slot dictionary, filled through the Register methods, serve docking
 * lookups, group-aware slot selection and resets, and Clear (also run on disable) empties them.
 */
using UnityEngine;
using TelneMex;
using System.Collections.Generic;
using System;
using UnityEngine.Events;

using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Transformers;
using UI = UnityEngine.UI;


using GLoD = IxsaRa.GLoD;
using Nexus = Galdatec.RalbeTorNexus;
using VSM = IxsaRa.ViewingSetupModule;

using XR = UnityEngine.XR;

namespace IxsaRa.Core
{
    
    public class ObjectDraggingManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; a later duplicate removes its own component
        /// before assigning anything.
        /// </summary>
        public static ObjectDraggingManager instance { get; private set; }
        /// <summary>
        /// Slots keyed by whatever string the registering caller passes; searched by docked object
        /// id and slot id, and their GameObjects are destroyed in Clear.
        /// </summary>
        private Dictionary<string, NetworkDockingSlot> networkDockingSlotDict = new Dictionary<string, NetworkDockingSlot>();
        /// <summary>
        /// Handles reset together by ResetDraggableObjects; RegisterDragHandle ignores duplicates.
        /// </summary>
        private List<DragHandle> dragHandleList = new List<DragHandle>();

        void Awake()
        {
            if (instance != null && instance != this) // Singleton Pattern
            {
                // Only this component is destroyed, not its GameObject, and the early return also
                // skips the loader subscriptions below, so each batch is handled by one manager.
                Destroy(this);
                return;
            }
            else // Singleton Pattern
            {
                instance = this;
            }

            // Both loader singletons must already exist when this runs; every batch they report
            // then goes through AddNetworkComponentsToSceneObject.
            GLoDLoaderManager.instance.glodRuntime.onLoaded.AddListener(GLoDOnRunningEvent);
            NexusLoaderManager.instance.loader.onAllLoaded.AddListener(NexusLoaderOnAllLoadedEvent);
        }

        void OnDisable()
        {
            // Disabling drops all registrations and slot objects and restores the physics step, so
            // a later Init starts from empty state.
            Clear();
        }

        public void Clear()
        {
            // Only the list is emptied; the DragHandle components themselves stay on their
            // objects.
            dragHandleList.Clear();

            foreach (NetworkDockingSlot networkDockingSlot in networkDockingSlotDict.Values)
            {
                // Destroying inside the loop does not change the dictionary while it is iterated,
                // because Unity defers object destruction until later in the frame.
                GameObject.Destroy(networkDockingSlot.gameObject);
            }
            networkDockingSlotDict.Clear();

            ResetFixedUpdateRateToDefault();
        }

        /// <summary>
        /// Hands hierarchy and docking-slot callbacks to Fixture.Reference, which may run them only
        /// once the referenced objects resolve, then tunes the physics step.
        /// </summary>
        public void Init()
        {
            InitSceneObjectHierarchy();
            InitDockingSlots();
            SceneDescription scene = SceneManager.instance.GetActiveSceneDescription();
            // The step changes only when physicsSettings is present and lists at least one physics
            // object; otherwise the current fixedDeltaTime is kept.
            if (scene.physicsSettings != null && scene.physicsSettings.physicsObjects.Count > 0)
            {
                AdjustFixedUpdateRateToDisplayUpdateRate();
            }
        }

        /// <summary>
        /// Each object in a loaded batch gets network components first, then its physics setup
        /// step.
        /// </summary>
        private void GLoDOnRunningEvent(List<GLoD.GLoDObject> list)
        {
            foreach (GLoD.GLoDObject glod in list)
            {
                AddNetworkComponentsToSceneObject(glod.gameObject);
                InitGLoDObjectPhysics(glod);
            }
        }

        /// <summary>
        /// Objects from this loader only receive network components; there is no physics setup step
        /// for them.
        /// </summary>
        private void NexusLoaderOnAllLoadedEvent(List<GameObject> list)
        {
            foreach(GameObject go in list)
            {
                AddNetworkComponentsToSceneObject(go);
            }
        }

        /// <summary>
        /// Adds a new DragHandle on every call without looking for an existing one, and copies the
        /// given settings onto it; highPrecision is always set true and registration defaults to
        /// Global with Session persistence.
        /// </summary>
        public DragHandle AddDragHandle(GameObject go, string objectId = "", string previewObjectId = null, GameObject onReleaseParentObject = null, bool relativeConstFlag = false, float maxTransDelta = 0.1f, float maxRotDelta = 10, List<int> targetPoseIDs = null, Vector3? posOffset = null, Vector3? rotOffset = null, NetworkRegistrationMode registrationMode = NetworkRegistrationMode.Global, PersistenceLevel persistenceLevel = PersistenceLevel.Session, string networkName = "")
        {
            DragHandle dragHandle = go.AddComponent<DragHandle>();
            dragHandle.objectId = objectId;
            dragHandle.previewObjectId = previewObjectId;
            dragHandle.onReleaseParentObject = onReleaseParentObject;
            dragHandle.maxTransDelta = maxTransDelta;
            dragHandle.maxRotDelta = maxRotDelta;
            dragHandle.targetPoseIDs = targetPoseIDs;
            // A null list becomes an empty one, so the handle's targetPoseIDs is never null after
            // this method.
            if (targetPoseIDs == null)
            {
                dragHandle.targetPoseIDs = new List<int>();
            }
            // The offsets are nullable so that "not given" differs from zero: posOffset (0,0,0)
            // overwrites the component's value, while null leaves its default.
            if (posOffset != null)
            {
                dragHandle.posOffset = (Vector3)posOffset;
            }
            if (rotOffset != null)
            {
                dragHandle.rotOffset = (Vector3)rotOffset;
            }

            dragHandle.registrationMode = registrationMode;
            dragHandle.persistenceLevel = persistenceLevel;
            dragHandle.networkName = networkName;
            dragHandle.highPrecision = true;
            
            return dragHandle;
        }

        /// <summary>
        /// Adds a new IxsaRaRayInteractable and copies all nine nullable Vector2 limits as given,
        /// nulls included, plus the rotation-centre choice.
        /// </summary>
        public IxsaRaRayInteractable AddIxsaRaRayInteractable(GameObject go, Vector2? constTX = null, Vector2? constTY = null, Vector2? constTZ = null, Vector2? constRX = null, Vector2? constRY = null, Vector2? constRZ = null, Vector2? constSX = null, Vector2? constSY = null, Vector2? constSZ = null, bool useObjectOriginAsRotationCenter = false)
        {
            IxsaRaRayInteractable ixsaraInteractable = go.AddComponent<IxsaRaRayInteractable>();
            ixsaraInteractable.constTX = constTX;
            ixsaraInteractable.constTY = constTY;
            ixsaraInteractable.constTZ = constTZ;
            ixsaraInteractable.constRX = constRX;
            ixsaraInteractable.constRY = constRY;
            ixsaraInteractable.constRZ = constRZ;
            ixsaraInteractable.constSX = constSX;
            ixsaraInteractable.constSY = constSY;
            ixsaraInteractable.constSZ = constSZ;
            ixsaraInteractable.useObjectOriginAsRotationCenter = useObjectOriginAsRotationCenter;
            return ixsaraInteractable;
        }

        /// <summary>
        /// Without recursive, the given object gets a DragTrigger whether or not it renders; with
        /// recursive, every object in its subtree that has a Renderer gets one, all pointing at the
        /// same interactable.
        /// </summary>
        public void AddDragTrigger(GameObject gameObject, IxsaRaRayInteractable interactable, bool recursive = false)
        {            
            void Traverse(GameObject entry, GameObject go)
            {
                // The root is always processed even if it is a GLoDObject or RalbeTorNexusObject
                // itself; only descendants carrying those components stop the walk, and then their
                // whole subtree is skipped.
                if (go != entry)
                {
                    // Do not add drag trigger to underlying GLoD
                    if (go.GetComponent<GLoD.GLoDObject>() != null)
                    {
                        return;
                    }
                    // Do not add drag trigger to underlying networked object
                    if (go.GetComponent<Nexus.RalbeTorNexusObject>() != null)
                    {
                        return;
                    }
                }

                // Objects without a Renderer get no trigger, but their children are still
                // searched.
                if (go.GetComponent<Renderer>())
                {
                    Add(go);
                }
                foreach (Transform childTransform in go.transform)
                {
                    // The outer root is passed as entry, which equals the entry of the first call,
                    // so the root test above stays correct at every depth.
                    Traverse(gameObject, childTransform.gameObject);
                }
            }

            void Add(GameObject go)
            {
                DragTrigger dragTrigger = go.AddComponent<DragTrigger>();
                dragTrigger.rayInteractable = interactable;
            }

            if (recursive)
            {
                Traverse(gameObject, gameObject);
            }
            else
            {
                Add(gameObject);
            }
        }

        /// <summary>
        /// Matching is by exact GameObject name against objectId; the components go onto the
        /// fixture's GameObject that Fixture.Reference yields for that id, and only unmatched
        /// objects fall to the visual-object branch.
        /// </summary>
        private void AddNetworkComponentsToSceneObject(GameObject go)
        {
            DraggableObject draggableObject = GetDraggableDescription(go);
            if (draggableObject != null)
            {
                Fixture.Reference(draggableObject.objectId, (IFixture fixture) =>
                {
                    // The network name is the fixture object's name and registration is fixed to
                    // Global with Session persistence; no release parent is passed yet.
                    DragHandle dragHandle = AddDragHandle(fixture.gameObject, draggableObject.objectId, draggableObject.previewId, null, draggableObject.relativeConstFlag, draggableObject.maxTransDelta, draggableObject.maxRotDelta, draggableObject.targetPoseIDs, draggableObject.posOffset, draggableObject.rotOffset, NetworkRegistrationMode.Global, PersistenceLevel.Session, fixture.gameObject.name);
                    if (string.IsNullOrWhiteSpace(draggableObject.parentId) == false)
                    {
                        // The parent is found by a second lookup, so onReleaseParentObject may
                        // only be set after this callback has returned.
                        Fixture.Reference(draggableObject.parentId, (IFixture fixtureParent) =>
                        {
                            dragHandle.onReleaseParentObject = fixtureParent.gameObject;
                        });
                    }
                    
                    // The two interaction options are independent; a description can enable both,
                    // and each one reports start and stop to the same DragHandle.
                    if(draggableObject.useRalbeTorInteractable)
                    {
                        IxsaRaRayInteractable ixsaraInteractable = AddIxsaRaRayInteractable(fixture.gameObject, draggableObject.constTX, draggableObject.constTY, draggableObject.constTZ, draggableObject.constRX, draggableObject.constRY, draggableObject.constRZ, draggableObject.constSX, draggableObject.constSY, draggableObject.constSZ, draggableObject.useObjectOriginAsRotationCenter);
                        ixsaraInteractable.draggingStartStopEvent.AddListener(dragHandle.OnDraggingStartStopEvent);
                        // Non-recursive call, so only the fixture's root object gets a
                        // DragTrigger.
                        AddDragTrigger(fixture.gameObject, ixsaraInteractable);
                        SceneDescription scene = SceneManager.instance.GetActiveSceneDescription();
                        // Rigidbody setup happens only on this ray path, and only when the
                        // fixture's name is listed in the scene's physicsObjects.
                        if (scene.physicsSettings != null && scene.physicsSettings.physicsObjects.Contains(fixture.name))
                        {
                            InitRigidBody(fixture.gameObject);
                        }
                    }
                    if(draggableObject.useXRITInteractable)
                    {
                        // The detector is given the fixture object itself as the object being
                        // grabbed.
                        CollisionDetector collisionDetector = fixture.gameObject.AddComponent<CollisionDetector>();
                        collisionDetector.GrabbableGameObject = fixture.gameObject;
                        XRGrabInteractable interactable = fixture.gameObject.AddComponent<XRGrabInteractable>();
                        // Dynamic attach keeps the grab point where the hand met the object
                        // instead of snapping to an attach transform; throwOnDetach lets the
                        // released body keep its velocity.
                        interactable.throwOnDetach = true;
                        interactable.useDynamicAttach = true;
                        interactable.snapToColliderVolume = false;
                        XRGeneralGrabTransformer xrGT = fixture.gameObject.AddComponent<XRGeneralGrabTransformer>();
                        // Both scaling options are off, so grabbing moves and rotates the object
                        // but never resizes it.
                        xrGT.allowOneHandedScaling = false;
                        xrGT.allowTwoHandedScaling = false;
                        // firstSelectEntered and lastSelectExited fire when the first interactor
                        // grabs and the last one lets go, so a two-handed grab still sends one
                        // start and one stop.
                        interactable.firstSelectEntered.AddListener((args) => { dragHandle.OnDraggingStartStopEvent(true); });
                        interactable.lastSelectExited.AddListener((args) => { dragHandle.OnDraggingStartStopEvent(false); });
                    }
                });
            }
            else
            {
                // Unlike AddNetworkVisualObject, this branch does not skip objects that already
                // have a NetworkObject, and it sets a ServerONLY transform mode rather than a
                // deletion strategy.
                NetworkVisualObject networkVisualObject = go.AddComponent<NetworkVisualObject>();
                networkVisualObject.registrationMode = NetworkRegistrationMode.Global;
                networkVisualObject.networkName = go.name;
                networkVisualObject.persistenceLevel = PersistenceLevel.Session;
                networkVisualObject.transformMode = NetworkTransformMode.ServerONLY;
            }
        }

        private void InitGLoDObjectPhysics(GLoD.GLoDObject glod)
        {
            // Currently Not Implemented!
        }

        private void AdjustFixedUpdateRateToDisplayUpdateRate()
        {
            // Match FixedUpdateRate with display update rate for smoother physics interaction.
            float? displayRefreshRate = GetDisplayRefreshRate();
            if (displayRefreshRate != null)
            {
                // The rounded rate sets the step: 59.94 Hz rounds to 60, giving 1/60 ≈ 0.0167 s,
                // and 90 Hz gives about 0.0111 s; a null rate leaves the step unchanged.
                Time.fixedDeltaTime = 1.0f / Mathf.Round((float)displayRefreshRate);
            }
        }

        private void ResetFixedUpdateRateToDefault()
        {
            // Unity Default FixedUpdateRate.
            Time.fixedDeltaTime = 0.02f;
        }

        /// <summary>
        /// Reuses an existing Rigidbody; ContinuousDynamic collision detection keeps a fast-dragged
        /// body from passing through thin colliders between physics steps.
        /// </summary>
        private void InitRigidBody(GameObject go)
        {
            Rigidbody rigidbody = go.GetComponent<Rigidbody>();
            if (rigidbody == null)
            {
                rigidbody = go.AddComponent<Rigidbody>();
            }

            rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            if (go.GetComponentsInChildren<Collider>(true).Length == 0) // Initialize gravity to false, if no colliders exist in children.
            {
                rigidbody.useGravity = false;
            }
        }

        private void InitMeshColliders(MeshFilter meshFilter)
        {
            MeshCollider meshCollider = meshFilter.gameObject.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = meshFilter.mesh;
            // Unity requires a MeshCollider to be convex when it sits on a non-kinematic
            // Rigidbody.
            meshCollider.convex = true;
            meshCollider.material.dynamicFriction = 1;
            meshCollider.material.staticFriction = 1;
        }

        /// <summary>
        /// Linear search returning the first entry whose objectId equals the object's name exactly
        /// (case-sensitive); null when the scene has no dragging settings, no entry list, or no
        /// match.
        /// </summary>
        private DraggableObject GetDraggableDescription(GameObject go)
        {
            SceneDescription scene = SceneManager.instance.GetActiveSceneDescription();
            if (scene.draggingSettings != null && scene.draggingSettings.draggableObjects != null)
            {
                foreach (DraggableObject draggableObject in scene.draggingSettings.draggableObjects)
                {
                    if (go.name == draggableObject.objectId)
                    {
                        return draggableObject;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// For each configured child, waits until the child's network object resolves and is ready;
        /// only the peer that owns the child looks up the parent and reparents.
        /// </summary>
        private void InitSceneObjectHierarchy()
        {
            SceneDescription scene = SceneManager.instance.GetActiveSceneDescription();

            if (scene.scenegraphHierarchySettings != null && scene.scenegraphHierarchySettings.childObjects != null)
            {
                foreach (ChildObject childObject in scene.scenegraphHierarchySettings.childObjects)
                {
                    Fixture.Reference<NetworkScenegraphObject>(childObject.objectId, (NetworkScenegraphObject childNO) =>
                    {
                        childNO.WhenReady(() =>
                        {
                            if (childNO.IsOwnedByMe())
                            {
                                Fixture.Reference<NetworkObject>(childObject.parentId, (NetworkObject _parentNO) =>
                                {
                                    // With worldPositionStays, the child's world matrix is first
                                    // expressed in the parent's space and applied as the local
                                    // pose, so the parenting below keeps its world placement: with
                                    // no rotation or scale, a parent at x=2 and a child at world
                                    // x=5 give local x=3.
                                    if (childObject.worldPositionStays)
                                    {
                                        Matrix4x4 localMatrix = _parentNO.transform.worldToLocalMatrix * childNO.transform.localToWorldMatrix;
                                        childNO.transform.localPosition = localMatrix.GetPosition();
                                        childNO.transform.localRotation = localMatrix.rotation;
                                        childNO.transform.localScale = localMatrix.lossyScale;
                                    }
                                    Debug.Log($"SceneObjectHierarchy: SetParent of {childNO} to {_parentNO}");
                                    // Without the step above, the child's old local values would
                                    // be read relative to the new parent and the child would jump.
                                    childNO.SetParent(_parentNO, false);
                                });
                            }
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Returns null and adds nothing when the object already has a NetworkObject; otherwise it
        /// registers globally under the object's name, with deletion left to the master client.
        /// </summary>
        public NetworkVisualObject AddNetworkVisualObject(GameObject go)
        {
            if(go.GetComponent<NetworkObject>() != null)
            {
                return null;
            }
            NetworkVisualObject networkVisualObject = go.AddComponent<NetworkVisualObject>();
            networkVisualObject.registrationMode = NetworkRegistrationMode.Global;
            networkVisualObject.networkName = go.name;
            networkVisualObject.persistenceLevel = PersistenceLevel.Session;
            networkVisualObject.deletionStrategy = NetworkDeletionStrategy.MasterClientControlled;
            return networkVisualObject;
        }

        /// <summary>
        /// One slot per target pose, all Global with Session persistence.
        /// </summary>
        private void InitDockingSlots()
        {
            SceneDescription scene = SceneManager.instance.GetActiveSceneDescription();
            if (scene.draggingSettings != null && scene.draggingSettings.targetPoses != null)
            {
                foreach (TargetPose targetPose in scene.draggingSettings.targetPoses)
                {
                    NetworkRegistrationMode registrationMode = NetworkRegistrationMode.Global;
                    PersistenceLevel persistenceLevel = PersistenceLevel.Session;
                    int id = targetPose.id;
                    // A blank name falls back to the id, so a pose with id 3 and no name becomes
                    // "DockingSlot3".
                    string name = string.IsNullOrWhiteSpace(targetPose.name) ? $"DockingSlot{targetPose.id.ToString()}" : targetPose.name;
                    string groupId = targetPose.groupId;
                    string parentId = targetPose.parentId;
                    string dockedObjectId = targetPose.dockedObjectId;
                    InitNetworkDockingSlot(registrationMode, persistenceLevel, id, targetPose.pos, targetPose.rot, targetPose.scale, name, groupId, parentId, dockedObjectId);
                }
            }
        }

        /// <summary>
        /// Creates the slot as a child of this manager, and it uses the same name for the
        /// GameObject, the network name and slotName; parenting and docking wait on
        /// Fixture.Reference lookups and can finish after this method returns the slot.
        /// </summary>
        public NetworkDockingSlot InitNetworkDockingSlot(NetworkRegistrationMode registrationMode, PersistenceLevel persistenceLevel, int id, Vector3 pos, Vector3 rot, Vector3 scale, string name = "", string groupId = "", string parentId = "", string dockedObjectId = "", bool addFixture = true)
        {
            // Passing the type to the constructor adds NetworkDockingSlot at once, so its Awake
            // runs before the fields below are assigned.
            GameObject docking_slot = new GameObject(name, typeof(NetworkDockingSlot));
            docking_slot.transform.SetParent(this.transform);

            // With addFixture false, the slot gets no Fixture component.
            if (addFixture) { docking_slot.AddComponent<Fixture>(); }

            NetworkDockingSlot _nds = docking_slot.GetComponent<NetworkDockingSlot>();
            _nds.registrationMode = registrationMode;
            _nds.networkName = docking_slot.name;
            _nds.persistenceLevel = persistenceLevel;
            _nds.slotId = id;
            _nds.slotName = name;
            _nds.groupId = groupId;
            _nds.dockedObject = dockedObjectId;
            _nds.pos = pos;
            _nds.rot = rot;
            _nds.scale = scale;
            _nds.highPrecision = true;

            if (string.IsNullOrWhiteSpace(parentId) == false)
            {
                // Parenting waits until the parent id resolves to a NetworkObject.
                Fixture.Reference(parentId, (NetworkObject _parentNO) =>
                {
                    _nds.SetParent(_parentNO, false);
                });
            }
            if (string.IsNullOrWhiteSpace(dockedObjectId) == false) // return true if the string is not null/empty/composed only of whitespace
            {
                Fixture.Reference(dockedObjectId, (DragHandle draggableObj) =>
                {
                    // Only the owner docks the object once the slot is ready; the object is
                    // attached before its initial transform and parent are saved, so the saved
                    // state is the docked one.
                    _nds.WhenReady(() =>
                    {
                        if (_nds.IsOwnedByMe())
                        {
                            draggableObj.AttachObjectToDockingSlot(_nds);
                            draggableObj.SaveInitialTransformAndParent();
                        }
                    });
                });
            }
            return _nds;
        }

        /// <summary>
        /// The Contains check keeps the list free of duplicates; it costs a linear scan per
        /// registration.
        /// </summary>
        public void RegisterDragHandle(DragHandle dragHandle)
        {
            if (dragHandleList.Contains(dragHandle) == false)
            {
                dragHandleList.Add(dragHandle);
            }
        }

        public void DeregisterDragHandle(DragHandle dragHandle)
        {
            if (dragHandleList.Contains(dragHandle) == true)
            {
                dragHandleList.Remove(dragHandle);
            }
        }

        /// <summary>
        /// The first slot registered under a key wins; a later slot with the same key is ignored,
        /// not swapped in.
        /// </summary>
        public void RegisterNetworkDockingSlot(string key, NetworkDockingSlot networkDockingSlot)
        {
            if (networkDockingSlotDict.ContainsKey(key) == false)
            {
                networkDockingSlotDict.Add(key, networkDockingSlot);
            }
        }

        public void DeregisterNetworkDockingSlot(string key)
        {
            if (networkDockingSlotDict.ContainsKey(key) == true)
            {
                networkDockingSlotDict.Remove(key);
            }
        }

        /// <summary>
        /// Returns the first slot in dictionary order whose docked id equals objectId; a blank
        /// objectId returns null without searching, so it can never match a slot whose docked id is
        /// empty.
        /// </summary>
        public NetworkDockingSlot GetUsedNetworkDockingSlot(string objectId)
        {
            if (string.IsNullOrWhiteSpace(objectId) == false)
            {
                foreach(KeyValuePair<string, NetworkDockingSlot> kvp in networkDockingSlotDict)
                {
                    if(kvp.Value.GetDockedObjectId() == objectId)
                    {
                        return kvp.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns slots with a requested id whose group has no occupied slot. For example, with
        /// slots 1 and 2 in group A, slot 1 occupied, and slot 3 alone in group B, ids [2,3] give
        /// [3]. Groups compare by plain string equality, so all slots with a null groupId count as
        /// one group.
        /// </summary>
        public List<NetworkDockingSlot> GetDockingSlotsByIDs(List<int> ids)
        {
            List<String> occupiedGroupIds = new List<String>();
            List<NetworkDockingSlot> groupHeaderDockingSlots = new List<NetworkDockingSlot>();
            List<NetworkDockingSlot> outputList = new List<NetworkDockingSlot>();

            foreach (NetworkDockingSlot networkDockingSlot in networkDockingSlotDict.Values)
            {
                if (string.IsNullOrWhiteSpace(networkDockingSlot.GetDockedObjectId()) == false)
                {
                    occupiedGroupIds.Add(networkDockingSlot.groupId);
                }
            }

            foreach (NetworkDockingSlot networkDockingSlot in networkDockingSlotDict.Values)
            {
                // Despite the name, every slot of a group with no occupied member passes, not just
                // one per group.
                bool isGroupHeader = true;
                foreach (String occupiedGroupId in occupiedGroupIds)
                {
                    if (networkDockingSlot.groupId == occupiedGroupId)
                    {
                        isGroupHeader = false;
                        break;
                    }
                }

                if (isGroupHeader == true)
                {
                    groupHeaderDockingSlots.Add(networkDockingSlot);
                }
            }

            // The result follows dictionary order, not the order of ids, and an id listed twice
            // adds its slot twice.
            foreach (NetworkDockingSlot groupHeaderDockingSlot in groupHeaderDockingSlots)
            {
                foreach (int id in ids)
                {
                    if (groupHeaderDockingSlot.slotId == id)
                    {
                        outputList.Add(groupHeaderDockingSlot);
                    }
                }
            }

            return outputList;
        }

        public void ResetDraggableObjects()
        {
            // Resets run in registration order.
            foreach (DragHandle dragHandle in dragHandleList)
            {
                dragHandle.ResetDragHandle();
            }
        }
        /// <summary>
        /// Returns null when the local user's device is neither a desktop nor one of the two
        /// headset types, when the desktop query throws, or when no XR display subsystem or rate is
        /// available.
        /// </summary>
        public float? GetDisplayRefreshRate()
        {
            float? hz = null;

            VSM.ViewingSetup vs = UserManager.instance.GetLocalUser().GetViewingSetup();
            if (vs.deviceType == VSM.ViewingSetup.DeviceType.DesktopPC)
            {
                try
                {
                    DisplayInfo displayInfo = Screen.mainWindowDisplayInfo;
                    // The refresh rate is stored as a ratio; value divides numerator by
                    // denominator, so 60000/1001 gives about 59.94.
                    hz = (float)displayInfo.refreshRate.value;
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"Could not get refresh rate: {e}");
                }
            }
            else if (vs.deviceType == VSM.ViewingSetup.DeviceType.HoloLens || vs.deviceType == VSM.ViewingSetup.DeviceType.Oculus)
            {
                var xrDisplaySubsystem = XR.Management.XRGeneralSettings.Instance.Manager.activeLoader.GetLoadedSubsystem<XR.XRDisplaySubsystem>();
                if (xrDisplaySubsystem != null)
                {
                    if (xrDisplaySubsystem.TryGetDisplayRefreshRate(out float refreshRate))
                    {
                        hz = refreshRate;
                    }
                }
            }

            return hz;
        }
    }
}
