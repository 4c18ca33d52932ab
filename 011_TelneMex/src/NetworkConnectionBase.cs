/*
 * Runs the client side of a networked scene: it keeps a table of network objects by id, decodes
 * incoming command packets, and drives registration, linking, deletion, locking, ownership,
 * properties, blobs and transforms. Each packet enters ProcessIncoming, which reads a command byte
 * and hands the rest of the reader to a Handle method; those update the shared object, peer and
 * transform tables and fire listener events. Outgoing work comes from RegisterObject,
 * RegisterObjectToLink, RegisterType and SendTransformUpdates, using send methods inherited from
 * NetworkSender. The server must send Ready before type info and the ping loop start, and must
 * assign an id range before local objects get ids; CleanupAfterDisconnect returns everything to
 * that starting state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// Subclasses supply the transport through Connect, Disconnect and HandlePingTimeout, and feed
    /// raw packets into ProcessIncoming; everything else here is shared bookkeeping.
    /// </summary>
    public abstract class NetworkConnectionBase : NetworkSender, INetworkConnection, IPeerHandlingBehaviour {
        /// <summary>
        /// Prefabs listed here are copied into the prefabs dictionary by LoadPrefabs during Awake,
        /// keyed by GameObject name.
        /// </summary>
        public List<GameObject> networkPrefabs = new List<GameObject>();
        /// <summary>
        /// Every object the server knows by id, whether created from the network, linked by name or
        /// registered locally; most handlers ignore ids missing from this table.
        /// </summary>
        protected Dictionary<uint, NetworkObject> objects = new Dictionary<uint, NetworkObject>();

        /// <summary>
        /// Name-to-prefab fallback used by CreateObject when PropertyObject.GetPrefab finds nothing
        /// for a name.
        /// </summary>
        public Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Scene objects waiting for the server to confirm a link, keyed by networkName; LinkObject
        /// removes an entry once a Register command with the linked flag names it.
        /// </summary>
        Dictionary<string, NetworkObject> objectsToLink = new Dictionary<string, NetworkObject>();
        /// <summary>
        /// Local objects that asked for an id while the assigned id range was used up;
        /// OnIdsAvailable drains it after a new range arrives.
        /// </summary>
        List<NetworkObject> objectsToRegister = new List<NetworkObject>();

        /// <summary>
        /// Callbacks waiting for an id to appear, run once and discarded by ObjectAppeared.
        /// </summary>
        Dictionary<uint, List<Action<NetworkObject>>> objectAppearActions = new Dictionary<uint, List<Action<NetworkObject>>>();

        /// <summary>
        /// Pending property changes per object id and property index; RegisterChange keeps only the
        /// latest property object per index.
        /// </summary>
        protected Dictionary<uint, Dictionary<ushort, INetworkProperty>> changes
            = new Dictionary<uint, Dictionary<ushort, INetworkProperty>>();

        protected Dictionary<uint, bool> objectsReadyAfterChanges = new Dictionary<uint, bool>();

        UnityEngine.Events.UnityEvent OnDisconnect = new UnityEngine.Events.UnityEvent();
        UnityEngine.Events.UnityEvent OnRoomReady = new UnityEngine.Events.UnityEvent();

        protected bool _roomReady = false;

        /// <summary>
        /// nextId through highestAssignedId is the range of object ids this client may still hand
        /// out; with nextId 1 and highestAssignedId 0 the range is empty, so registrations queue
        /// until AssignIdSpace arrives.
        /// </summary>
        protected uint nextId = 1;
        protected ushort myClientId = 0;
        protected uint highestAssignedId = 0;

        public TimeInterpolation timeInterpolation = new TimeInterpolation();

        public bool debug = false;
        public bool printStatistics = false;

        protected static NetworkConnectionBase _instance;

        /// <summary>
        /// Shared render time, copied from the time interpolation each frame in Update and stamped
        /// on register and transform messages.
        /// </summary>
        public static double now = 0;
        public static float sendInterval = 1.0f / 100.0f; // packets per second
        /// <summary>
        /// CheckLastSendTime reports true on one out of this many elapsed send intervals, so
        /// transform updates go out less often than sendInterval alone would allow.
        /// </summary>
        public static int sendIntervalMultiplier = 5;

        UnityEngine.Events.UnityEvent<Peer> OnPeerJoined = new UnityEngine.Events.UnityEvent<Peer>();
        UnityEngine.Events.UnityEvent<int> OnPeerLeft = new UnityEngine.Events.UnityEvent<int>();
        public Dictionary<ushort, Peer> peers = new Dictionary<ushort, Peer>();
        List<Peer> orderedPeers = new List<Peer>();
        /// <summary>
        /// Maps a client id to its position in the peer list sorted by client id; rebuilt by
        /// buildPeerIndex on every peer change.
        /// </summary>
        protected Dictionary<ushort, ushort> peerIndices = new Dictionary<ushort, ushort>();
        /// <summary>
        /// Peer messages that arrived before their sender joined, per source id, replayed by
        /// PeerJoined.
        /// </summary>
        Dictionary<int, List<string>> bufferedPeerMessages = new Dictionary<int, List<string>>();
        double lastSendIntervalTime = Double.MinValue;
        /// <summary>
        /// Network transforms per object id and then per transform index, kept apart from
        /// NetworkObject so transform packets can be routed by ids alone.
        /// </summary>
        protected Dictionary<uint, Dictionary<uint, INetworkTransform>> transforms = new Dictionary<uint, Dictionary<uint, INetworkTransform>>();

        /// <summary>
        /// Returns the cached instance, or searches the scene once including inactive objects; it
        /// throws when no connection component exists, so callers never receive null.
        /// </summary>
        public static NetworkConnectionBase GetInstance() {
            if (_instance == null) {
                _instance = UnityEngine.Object.FindFirstObjectByType<NetworkConnectionBase>(FindObjectsInactive.Include);
                if (_instance == null) {
                    throw new System.Exception("No NetworkConnection found in scene");
                }
            }

            return _instance;
        }


        protected virtual void Awake() {
            // Only the first connection to wake claims the singleton slot; later ones keep running
            // but GetInstance does not return them.
            if (_instance == null) {
                _instance = this;
            }

            LoadPrefabs();

            timeInterpolation.InitTimeInterpolation();
        }

        /// <summary>
        /// Advances interpolation every frame so that now, which registrations and transform
        /// updates use, follows the render timeline.
        /// </summary>
        protected virtual void Update() {
            timeInterpolation.UpdateTimeInterpolation();
            now = timeInterpolation.renderTimeline;
        }

        /// <summary>
        /// Connection lifetime follows the component's enabled state: enabling connects and
        /// disabling disconnects.
        /// </summary>
        void OnEnable() {
            Connect();
        }

        void OnDisable() {
            Disconnect();
        }

        public abstract void Connect();

        public abstract void Disconnect();

        public abstract void HandlePingTimeout();

        /// <summary>
        /// Destroys objects this client owns that have PersistenceLevel.None, including ones still
        /// waiting for an id; the list is built first so both collections have been fully
        /// enumerated before any Teardown or Destroy runs.
        /// </summary>
        public void DestroyMyObjects() {
            List<NetworkObject> toDestroy = new List<NetworkObject>();
            foreach (NetworkObject no in objects.Values) {
                if (no.persistenceLevel == PersistenceLevel.None && no.IsOwnedByMe()) {
                    toDestroy.Add(no);
                }
            }
            foreach (NetworkObject no in objectsToRegister) {
                if (no.persistenceLevel == PersistenceLevel.None && no.IsOwnedByMe()) {
                    toDestroy.Add(no);
                }
            }


            // Queued objects are dropped here whether or not they were chosen for destruction, so
            // none of them is registered later.
            objectsToRegister.Clear();
            foreach (NetworkObject no in toDestroy) {
                // A destroyed Unity object compares equal to null, so entries destroyed elsewhere
                // since collection are skipped.
                if (no == null) {
                    continue;
                }
                // Ownership is dropped before Teardown, and a failing Teardown or Destroy is
                // logged so the rest of the list is still processed.
                no.SetOwnership(false);
                try {
                    no.Teardown();
                    GameObject.Destroy(no.gameObject);
                } catch (System.Exception e) {
                    Debug.LogWarning("Exception while destroying object, ignoring: " + e);
                }
            }
        }

        /**
            Destroy all scene objects (without removing it completely)
        */
        public void DestroySceneObjects() {
            // Only Scene-persistence objects that were not linked are destroyed; taking ownership
            // first marks each one as ours before its Teardown runs.
            List<NetworkObject> toDestroy = new List<NetworkObject>();
            foreach (NetworkObject no in objects.Values) {
                if (no.persistenceLevel != PersistenceLevel.Scene) {
                    continue;
                }
                if (no.registrationMode == NetworkRegistrationMode.Link || no.registrationMode == NetworkRegistrationMode.LinkFromAncestor) {
                    continue;
                }
                no.TakeOwnership();
                toDestroy.Add(no);
            }
            foreach (NetworkObject no in toDestroy) {
                if (no == null) {
                    continue;
                }
                try {
                    no.Teardown();
                    GameObject.Destroy(no.gameObject);
                } catch (System.Exception e) {
                    Debug.LogWarning("Exception while destroying object, ignoring: " + e);
                }
            }
        }

        /// <summary>
        /// Sorts one object into the keep or destroy list by its ShouldKeepOnDisconnect answer;
        /// kept objects are reset later instead of destroyed.
        /// </summary>
        void ResetOrDelete(NetworkObject no, List<NetworkObject> toDestroy, List<NetworkObject> toReset) {
            if (no.ShouldKeepOnDisconnect()) {
                if (debug) {
                    Debug.Log($"Saving object {no.id} ({no.networkName})");
                }
                toReset.Add(no);
            } else {
                if (debug) {
                    Debug.Log($"Destroy object {no.id} ({no.networkName})");
                }
                toDestroy.Add(no);
            }
        }

        /// <summary>
        /// Returns the connection to its pre-connect state: the client id, the id range and the
        /// ready flag go back to their starting values so a reconnect must receive SetId,
        /// AssignIdSpace and Ready again.
        /// </summary>
        protected virtual void CleanupAfterDisconnect() {
            myClientId = 0;
            nextId = 1;
            highestAssignedId = 0;
            _roomReady = false;

            // this mainly cleans up the room/server state,
            // the objects are cleaned up in the following

            StopPingPong();

            // reset transforms here, because Teardown will save client transform state of objects we own
            foreach (var kav in transforms) {
                // Transform network state is cleared and the map emptied before any Teardown,
                // matching the note above about client transform state being saved.
                foreach (var kav2 in kav.Value) {
                    kav2.Value.ClearNetworkState();
                }
            }
            transforms.Clear();

            // Registered objects are either destroyed or kept by ResetOrDelete, while objects
            // still waiting for a link or an id are always kept and reset, since the server never
            // held them.
            List<NetworkObject> toDestroy = new List<NetworkObject>();
            List<NetworkObject> toReset = new List<NetworkObject>();
            foreach (NetworkObject no in objects.Values) {
                ResetOrDelete(no, toDestroy, toReset);
            }
            objects.Clear();
            foreach (NetworkObject no in objectsToLink.Values) {
                toReset.Add(no);
            }
            objectsToLink.Clear();
            foreach (NetworkObject no in objectsToRegister) {
                toReset.Add(no);
            }
            objectsToRegister.Clear();

            // Same null skip and exception logging as in DestroyMyObjects, so one faulty object
            // cannot stop the cleanup.
            foreach (NetworkObject no in toDestroy) {
                if (no == null) {
                    if (debug) {
                        Debug.LogWarning("Object already destroyed; ignored.");
                    }
                    continue;
                }
                no.SetOwnership(false);
                try {
                    no.Teardown();
                    GameObject.Destroy(no.gameObject);
                } catch (System.Exception e) {
                    Debug.Log("Exception while destroying object, ignoring: " + e);
                }
            }

            // Peers are cleared before types and resets; CleanupPeers raises OnPeerLeft for each
            // peer with a nonzero client id.
            CleanupPeers();

            // clear types so we resend them
            ClearTypes();

            // Reset runs only after all destruction and peer cleanup, and each failure is logged
            // and skipped.
            foreach (NetworkObject no in toReset) {
                if (no == null) {
                    if (debug) {
                        Debug.LogWarning("Object removed while resetting?");
                    }
                    continue;
                }
                try {
                    no.Reset();
                } catch (System.Exception e) {
                    Debug.Log("Exception while resetting object, ignoring: " + e);
                }
            }
            // Interpolation restarts from scratch, and disconnect listeners run last, when every
            // table is already empty.
            timeInterpolation.InitTimeInterpolation();
            OnDisconnect.Invoke();
        }

        /// <summary>
        /// Fills prefabs by GameObject name; a later prefab with the same name replaces an earlier
        /// one.
        /// </summary>
        protected void LoadPrefabs() {
            if (networkPrefabs.Count > 0) {
                Debug.LogWarning("NetworkConnection.networkPrefabs is DEPRECATED. Use a TelneMex.PrefabList!");
            }
            foreach (GameObject prefab in networkPrefabs) {
                prefabs[prefab.name] = prefab;
            }
        }

        /// <summary>
        /// Runs the callback once: immediately if the room is ready, otherwise on the next Ready,
        /// after which the wrapper removes itself so it cannot fire on a later Ready.
        /// </summary>
        public void WhenReady(Action callback) {
            if (_roomReady) {
                callback();
            } else {
                UnityEngine.Events.UnityAction wrappedCallback = null;
                wrappedCallback = () => {
                    callback?.Invoke();
                    OnRoomReady.RemoveListener(wrappedCallback);
            };
                OnRoomReady.AddListener(wrappedCallback);
            }
        }

        /// <summary>
        /// Unlike WhenReady the listener stays registered for every future Ready and is also called
        /// at once if the room is already ready.
        /// </summary>
        public void AddRoomReadyListener(UnityEngine.Events.UnityAction action) {
            OnRoomReady.AddListener(action);
            if (_roomReady) {
                action.Invoke();
            }
        }

        public void RemoveRoomReadyListener(UnityEngine.Events.UnityAction action) {
            OnRoomReady.RemoveListener(action);
        }

        public void AddDisconnectListener(UnityEngine.Events.UnityAction action) {
            OnDisconnect.AddListener(action);
        }

        public void RemoveDisconnectListener(UnityEngine.Events.UnityAction action) {
            OnDisconnect.RemoveListener(action);
        }

        public ushort GetId() {
            return myClientId;
        }

        /// <summary>
        /// Gives this client's position among peers sorted by client id, or -1 when its own id has
        /// no entry in peerIndices.
        /// </summary>
        public int GetPeerIndex() {
            // This exception happens routinely when trying to figure out who "we" are, while
            // being peer only
            try {
                return peerIndices[GetId()];
            } catch (Exception) {
                return -1;
            }
        }

        public double GetTime() {
            return timeInterpolation.renderTimeline;
        }

        /// <summary>
        /// Builds an object for a non-linked Register command: the prefab comes from
        /// PropertyObject.GetPrefab, else from prefabs; an unknown name logs a warning and returns
        /// null, which makes HandleRegister skip lock, owner and property reading.
        /// </summary>
        protected NetworkObject CreateObject(uint id, string name, string typeName) {
            GameObject prefab = PropertyObject.GetPrefab(name);
            if (prefab == null && prefabs.ContainsKey(name)) {
                prefab = prefabs[name];
            }
            if (prefab == null) {
                Debug.LogWarning($"Cannot instantiate network object '{name}'");
                Debug.Log("NetworkPrefabs: " + networkPrefabs);
                return null;
            }

            // Initialization options are set before Instantiate; the instance is parented under
            // the connection's transform without keeping world position, then stored in objects
            // and given the same id and mode directly.
            NetworkObject.SetInitializationOptions(this, id, NetworkRegistrationMode.FromNetwork, PersistenceLevel.Client, name);
            var prefabGO = GameObject.Instantiate(prefab, gameObject.transform, false);
            NetworkObject no = objects[id] = prefabGO.GetComponent<NetworkObject>();
            no._connection = this;
            no.registrationMode = NetworkRegistrationMode.FromNetwork;
            no.id = id;
            ObjectAppeared(id, no);
            return no;
        }

        /// <summary>
        /// Matches a linked Register to a local object by networkName; an id already in objects
        /// returns that object, warning on a name mismatch, and a name not waiting in objectsToLink
        /// returns null.
        /// </summary>
        protected NetworkObject LinkObject(uint id, string name, string typeName) {
            if (name == null) {
                throw new System.Exception("Linking object " + id + " without name");
            }
            if (objects.ContainsKey(id)) {
                NetworkObject obj = objects[id];
                if (obj.networkName != name) {
                    Debug.LogWarning("Linking object " + id + " as '" + name + "', but already registered as '" + obj.networkName + "'");
                }
                return obj;
            }

            if (debug) {
                Debug.Log("Linking object " + id + " (" + name + "), (" + typeName + ")");
            }

            if (!objectsToLink.ContainsKey(name)) {
                if (debug) {
                    Debug.LogWarning("Linking (yet) unknown object " + id + " (" + name + ")");
                }
                return null;
            }
            NetworkObject no = objectsToLink[name];
            objectsToLink.Remove(name);
            RegisterLinkedObject(id, name, no);
            return no;
        }

        /// <summary>
        /// If another object already holds this id, its id is set to 0 before it is replaced, so
        /// the old object no longer claims this id.
        /// </summary>
        protected void RegisterLinkedObject(uint id, string name, NetworkObject no) {
            if (objects.ContainsKey(id)) {
                Debug.LogWarning("Override linked object " + id + " (" + name + ")");
                objects[id].id = 0;
            }

            objects[id] = no;
            no.id = id;
            ObjectAppeared(id, no);
        }

        /// <summary>
        /// Unknown ids, null entries and linked objects are left alone; linked objects belong to
        /// the scene and are never deleted by this command.
        /// </summary>
        protected void DeleteObject(uint id) {
            if (!objects.ContainsKey(id)) {
                if (debug) {
                    Debug.LogWarning("Deleting unknown object " + id);
                }
                return;
            }

            NetworkObject no = objects[id];
            if (no == null) {
                Debug.LogWarning("Deleting null object " + id);
                return;
            }
            if (no.registrationMode == NetworkRegistrationMode.Link || no.registrationMode == NetworkRegistrationMode.LinkFromAncestor) {
                Debug.LogWarning("Not deleting linked object " + id);
                return;
            }
            // Teardown always runs; the deletion strategy then decides whether the whole
            // GameObject or only the NetworkObject component is destroyed, and any other strategy
            // destroys nothing before the id is removed.
            no.Teardown();

            switch (no.deletionStrategy) {
                case NetworkDeletionStrategy.DestroyGameObject:
                    GameObject.Destroy(no.gameObject);
                    break;
                case NetworkDeletionStrategy.RemoveComponent:
                    GameObject.Destroy(no);
                    break;
            }

            objects.Remove(id);
        }

        /// <summary>
        /// The lock state has two flags: the first is set when this client holds the lock, the
        /// second when another client does; exceptions are logged rather than thrown.
        /// </summary>
        protected void LockObject(uint id, ushort locker) {
            try {
                if (!objects.ContainsKey(id)) {
                    Debug.LogWarning("Locking unknown object " + id);
                    return;
                }

                var obj = objects[id];
                if (locker == myClientId) {
                    obj.SetLockState(true, false);
                } else {
                    obj.SetLockState(false, true);
                }
            } catch (Exception e) {
                Debug.LogWarning("Could not lock object #" + id + ": " + e);
            }
        }

        protected void UnlockObject(uint id) {
            if (!objects.ContainsKey(id)) {
                Debug.Log("Unlocking unknown object " + id);
                return;
            }

            objects[id].SetLockState(false, false);
        }

        /// <summary>
        /// Ownership is a plain comparison with this client's id, so before SetId arrives
        /// (myClientId 0) an owner id of 0 counts as ours.
        /// </summary>
        protected void SetObjectOwner(uint id, ushort owner) {
            if (!objects.ContainsKey(id)) {
                return;
            }

            NetworkObject obj = objects[id];
            bool isMine = owner == myClientId;

            obj.SetOwnership(isMine);
        }

        protected void ObjectReady(uint id) {
            if (!objects.ContainsKey(id)) {
                return;
            }

            objects[id].Ready();
        }

        // highest level message handlers

        protected void HandleSetId(ushort id) {
            myClientId = id;
        }

        /// <summary>
        /// The server grants size ids starting at start; for start 100 and size 32 the usable range
        /// is 100 to 131, and queued objects are registered immediately.
        /// </summary>
        protected void HandleAssignIdSpace(uint start, byte size) {
            nextId = start;
            highestAssignedId = nextId + size - 1;
            OnIdsAvailable();
        }

        /// <summary>
        /// Order matters: the flag is set before listeners run so that WhenReady calls made inside
        /// them run at once, then cached types are resent and the ping loop starts.
        /// </summary>
        protected void HandleReady() {
            if (debug) {
                Debug.Log("Room ready");
            }
            _roomReady = true;
            OnRoomReady.Invoke();
            SendTypeMesssages();
            StartPingPong();
        }

        protected void HandleDelete(uint id) {
            DeleteObject(id);
        }

        protected void HandleLock(uint id, ushort locker) {
            LockObject(id, locker);
        }

        protected void HandleUnlock(uint id) {
            UnlockObject(id);
        }

        /// <summary>
        /// Property values are read from the rest of the packet by the object; unknown or destroyed
        /// objects cause the packet to be ignored.
        /// </summary>
        protected void HandleSetProperty(uint id, ushort propertyIndex, NetworkReader reader) {
            if (!objects.ContainsKey(id)) {
                return;
            }
            NetworkObject no = objects[id];
            if (no != null) {
                no.SetNetworkPropertyFromReader(propertyIndex, reader);
            }
        }

        protected void HandleSetOwner(uint id, ushort owner) {
            SetObjectOwner(id, owner);
        }

        protected void HandlePing(uint id) {
            SendPongMessage(id);
        }

        protected void HandlePong(uint id) {
            PongReceived(id);
        }

        protected void HandleTime(double timeValue, double timeReceived) {
            timeInterpolation.AddTimeSnapshot(timeValue, timeReceived);
        }

        protected void HandlePeerMessage(ushort id, string value) {
            PeerMessageReceived(id, value);
        }

        /// <summary>
        /// Register layout: object id, object name, type name, a flag byte, then an optional owner
        /// id and an optional locker id in that order, then transforms and properties.
        /// </summary>
        protected void HandleRegister(NetworkReader reader) {
            uint id = reader.ReadObjectId();
            string name = reader.ReadString(false);
            string typeName = reader.ReadString(false);
            var mask = reader.ReadByte();
            // The low four bits carry the persistence level and bits 7, 6 and 5 mark owner, lock
            // and linked; a flag byte of 0xC2 gives persistence value 2 with owner and locker ids
            // present and not linked.
            PersistenceLevel persistenceLevel = (PersistenceLevel)(mask & 0x0f);
            bool hasOwner = (mask & (1 << 7)) != 0;
            bool hasLock = (mask & (1 << 6)) != 0;
            bool isLinked = (mask & (1 << 5)) != 0;

            ushort owner = 0;
            if (hasOwner) {
                owner = reader.ReadClientId();
            }

            ushort locker = 0;
            if (hasLock) {
                locker = reader.ReadClientId();
            }
            if (debug) {
                Debug.Log("Handle Register " + id + " " + name + " " + typeName + " " + owner + "(" + hasOwner + ") " + locker
                    + " isLinked? " + isLinked
                    + " persistence " + persistenceLevel);
            }

            NetworkObject no;
            if (isLinked) {
                no = LinkObject(id, name, typeName);
            } else {
                no = CreateObject(id, name, typeName);
            }
            // Lock is applied before ownership, and a locker id of 0 is treated as no lock;
            // ObjectReady runs only after transforms and properties are read.
            if (no != null) {
                if (hasLock && locker != 0) {
                    LockObject(id, locker);
                }
                if (hasOwner) {
                    SetObjectOwner(id, owner);
                }
                no.persistenceLevel = persistenceLevel;
                no.ReadTransforms(reader, owner);
                no.ReadProperties(reader);
                ObjectReady(id);
            }
        }

        /// <summary>
        /// The packet holds one blob size followed by repeated chunks of an offset and blobSize
        /// bytes; a size larger than what remains drops the packet, and the same buffer is reused
        /// for every chunk.
        /// </summary>
        protected void HandleBlobUpdate(uint id, byte blobIndex, NetworkReader reader) {
            if (!objects.ContainsKey(id)) {
                return;
            }
            NetworkObject obj = objects[id];
            uint blobSize = reader.ReadUInt();
            if (blobSize > reader.Remaining) {
                return;
            }
            byte[] buffer = new byte[blobSize];
            while (reader.Remaining >= blobSize) {
                uint offset = reader.ReadUInt();
                reader.ReadBytes(buffer, (int)blobSize);
                obj.HandleBlobUpdate(blobIndex, offset, blobSize, buffer);
            }
        }

        /// <summary>
        /// Each packet holds exactly one command; the time t is passed only to Time commands, and
        /// an unknown command byte throws.
        /// </summary>
        protected void ProcessIncoming(byte[] data, double t) {
            NetworkReader reader = new NetworkReader(new ArraySegment<byte>(data));
            var commandByte = reader.ReadByte();
            Command command = (Command)commandByte;

            // C# evaluates arguments left to right, so multi-field commands such as Lock read the
            // object id before the client id, matching the packet order.
            switch (command) {
                case Command.SetId:
                    HandleSetId(reader.ReadClientId());
                    break;
                case Command.AssignIdSpace:
                    HandleAssignIdSpace(reader.ReadObjectId(), reader.ReadByte());
                    break;
                case Command.Ready:
                    HandleReady();
                    break;
                case Command.Delete:
                    HandleDelete(reader.ReadObjectId());
                    break;
                case Command.Lock:
                    HandleLock(reader.ReadObjectId(), reader.ReadClientId());
                    break;
                case Command.Unlock:
                    HandleUnlock(reader.ReadObjectId());
                    break;
                case Command.SetProperty:
                    HandleSetProperty(reader.ReadObjectId(), reader.ReadUShort(), reader);
                    break;
                case Command.SetOwner:
                    HandleSetOwner(reader.ReadObjectId(), reader.ReadClientId());
                    break;
                case Command.Ping:
                    HandlePing(reader.ReadBlittable<uint>());
                    break;
                case Command.Pong:
                    HandlePong(reader.ReadBlittable<uint>());
                    break;
                case Command.Time:
                    HandleTime(reader.ReadDouble(), t);
                    break;
                case Command.PeerMessage:
                    HandlePeerMessage(reader.ReadClientId(), reader.ReadString(false));
                    break;
                case Command.TransformUpdate:
                    HandleTransformUpdate(reader.ReadClientId(), reader.ReadDouble(), reader);
                    break;
                case Command.Register:
                    HandleRegister(reader);
                    break;
                case Command.BlobUpdate:
                    HandleBlobUpdate(reader.ReadObjectId(), reader.ReadByte(), reader);
                    break;
                case Command.RequestIdSpace:
                case Command.TypeInfo:
                    // client->server only
                    break;
                default:
                    throw new System.Exception("Unknown command: " + commandByte);
            }
        }

        /// <summary>
        /// Takes the next free id from the assigned range, or queues the object when the range is
        /// used up; when the last id is handed out, 32 more are requested at once.
        /// </summary>
        public void RegisterObject(NetworkObject obj) {
            if (nextId > highestAssignedId) {
                objectsToRegister.Add(obj);
                return;
            }
            uint assigned = nextId;
            nextId++;
            // With nextId 131 and highestAssignedId 131, the object gets 131, nextId becomes 132,
            // and the request for a new range goes out before the object's Register message.
            if (nextId > highestAssignedId) {
                SendRequestIdSpaceMessage(32);
            }
            obj.id = assigned;
            objects[assigned] = obj;

            // Type info is sent before the Register message, as RegisterType sends it only on
            // first sight of a type name.
            RegisterObjectType(obj);

            if(debug) {
                Debug.Log("Registering object " + obj.id + " (" + obj.networkName + ")");
            }

            ObjectAppeared(assigned, obj);

            SendRegisterMessage(obj, now, false, assigned);
        }

        private void RegisterObjectType(NetworkObject obj) {
            if(debug) {
                Debug.Log("Register Type " + obj.GetTypeName() + " " + obj.networkName);
            }
            RegisterType(obj.GetTypeName(), obj.networkProperties, obj.networkPropertyNames);
        }

        /// <summary>
        /// OnRegistered runs before any WhenObjectAppears callbacks, and the callback list is
        /// dropped afterwards so each callback fires once.
        /// </summary>
        void ObjectAppeared(uint id, NetworkObject obj) {
            obj.OnRegistered();

            if (objectAppearActions.ContainsKey(id)) {
                foreach (var action in objectAppearActions[id]) {
                    action.Invoke(obj);
                }
                objectAppearActions.Remove(id);
            }
        }

        /// <summary>
        /// Calls the action at once for a known id, or queues it until CreateObject,
        /// RegisterLinkedObject or RegisterObject brings that id in.
        /// </summary>
        public void WhenObjectAppears(uint id, Action<NetworkObject> action) {
            if (objects.ContainsKey(id)) {
                // already exists, call immediately
                action(objects[id]);
            } else {
                if (!objectAppearActions.ContainsKey(id)) {
                    objectAppearActions[id] = new List<Action<NetworkObject>>();
                }
                objectAppearActions[id].Add(action);
            }
        }

        /// <summary>
        /// Only removes the object from the waiting queue; objects that already have ids are
        /// removed by DeregisterObject.
        /// </summary>
        public void RemoveRegistration(NetworkObject obj) {
            if (debug) {
                Debug.Log("Remove Registration for " + obj.name);
            }
            objectsToRegister.Remove(obj);
        }

        public void DeregisterObject(uint id) {
            objects.Remove(id);
            SendDeleteMessage(id);
            ClearMessagesAboutObject(id);
            // we don't destroy object because we might still get deltas/changesets for them,
            // just never resending registrations
        }

        /// <summary>
        /// An id of 0 means the server never confirmed this linked object, so no Delete is sent.
        /// </summary>
        public void DeregisterLinkedObject(string name, uint id, NetworkObject obj) {
            if (id == 0) {
                if (debug) {
                    Debug.LogWarning("Not sending Delete for unregistered object " + id + " " + name);
                }
                return;
            }
            if (debug) {
                Debug.Log("Deregistering object " + id + " " + name);
            }
            DeregisterObject(id);
        }

        protected virtual void ClearMessagesAboutObject(uint id) {
            // represented classes may have queued up messages, in that case, remove them
        }

        /// <summary>
        /// Only sends the ownership request; the local ownership flag changes in SetObjectOwner
        /// when a SetOwner command for the id is processed.
        /// </summary>
        public void TakeOwnershipOf(uint id) {
            if (id <= 0) {
                return;
            }
            if (!objects.ContainsKey(id)) {
                Debug.LogWarning("Cannot take ownership of unknown object " + id);
                return;
            }
            var obj = objects[id];
            // Unity's bool conversion catches destroyed objects still held in the table.
            if (!obj) {
                return;
            }

            if(debug) {
                Debug.Log("Taking ownership of " + id + " (" + obj.networkName + ")");
            }
            SendSetOwnerMessage(id, myClientId);
        }

        /// <summary>
        /// Registers the type, stores the object by networkName, replacing and warning on a
        /// duplicate name, and sends a linked Register with id 0 so the server can match it by
        /// name.
        /// </summary>
        public void RegisterObjectToLink(NetworkObject no) {
            RegisterObjectType(no);
            if (objectsToLink.ContainsKey(no.networkName)) {
                Debug.LogWarning("Linked object " + no.networkName + " already registered (registrationMode " + no.registrationMode + "/" + objectsToLink[no.networkName].registrationMode + ")");
            } else {
                if (debug) {
                    Debug.Log("Registering object to link: " + no.networkName);
                }
            }
            objectsToLink[no.networkName] = no;

            SendRegisterMessage(no, now, true, 0);
        }

        void SendLinkMessages() {
            foreach (var kav in objectsToLink) {
                if(debug) {
                    Debug.Log("Sending link message for " + kav.Value.networkName);
                }
                RegisterObjectType(kav.Value);
                SendRegisterMessage(kav.Value, now, true, 0);
            }
        }

        /// <summary>
        /// The queue is swapped out before iterating, so RegisterObject can queue objects again
        /// into the fresh list if the new range runs out partway.
        /// </summary>
        void OnIdsAvailable() {
            var toRegister = objectsToRegister;
            objectsToRegister = new List<NetworkObject>();
            foreach (var obj in toRegister) {
                RegisterObject(obj);
            }
        }

        public NetworkObject GetNetworkObjectById(uint id) {
            if (objects.ContainsKey(id)) {
                return objects[id];
            }
            return null;
        }

        protected void UpdateNetworkProperties() {
            foreach (var kav in objects) {
                kav.Value.UpdateNetworkProperties();
            }
        }

        IEnumerator pingTimeoutCoroutine = null;
        uint pingCounter = 0;
        bool haveReceivedPong = false;
        float lastPingSent = 0;
        protected float lastPingTime = 0;

        /// <summary>
        /// Only a pong carrying the latest ping counter counts; lastPingTime becomes the real-time
        /// round trip, so a ping sent at 10.00 s and answered at 10.08 s gives 0.08.
        /// </summary>
        void PongReceived(uint id) {
            if (id != pingCounter) {
                Debug.LogError($"Received pong with wrong id: {id} expected: {pingCounter}");
            } else {
                haveReceivedPong = true;
                lastPingTime = Time.realtimeSinceStartup - lastPingSent;
            }
        }

        /// <summary>
        /// Any running loop is stopped first so a repeated Ready never leaves two ping loops
        /// running.
        /// </summary>
        void StartPingPong() {
            if (pingTimeoutCoroutine != null) {
                StopCoroutine(pingTimeoutCoroutine);
            }
            StartCoroutine(pingTimeoutCoroutine = PingPong());
        }

        void StopPingPong() {
            if (pingTimeoutCoroutine != null) {
                StopCoroutine(pingTimeoutCoroutine);
            }
        }

        /// <summary>
        /// Sends a ping every five seconds of scaled time; if no matching pong arrived in that
        /// window, lastPingTime becomes -1 and the subclass's timeout handler runs before the next
        /// ping.
        /// </summary>
        IEnumerator PingPong() {
            while (true) {
                pingCounter++;
                haveReceivedPong = false;
                SendPingMessage(pingCounter);
                lastPingSent = Time.realtimeSinceStartup;
                yield return new WaitForSeconds(5.0f); // ping-pong time
                if (!haveReceivedPong) {
                    lastPingTime = -1f;
                    HandlePingTimeout();
                }
            }
        }

        public void RegisterChange(uint objectId, ushort propertyIndex, INetworkProperty propertyObject) {
            if (!changes.ContainsKey(objectId)) {
                changes[objectId] = new Dictionary<ushort, INetworkProperty>();
            }
            changes[objectId][propertyIndex] = propertyObject;
        }

        /// <summary>
        /// Sorts peers by client id and numbers them from 0; peers with ids 7, 3 and 12 get indices
        /// 1, 0 and 2.
        /// </summary>
        void buildPeerIndex() {
            orderedPeers.Clear();
            foreach (var peer in peers.Values) {
                orderedPeers.Add(peer);
            }
            orderedPeers.Sort((a, b) => {
                return a.clientId.Get().CompareTo(b.clientId.Get());
            });
            peerIndices.Clear();
            for (ushort i = 0; i < orderedPeers.Count; i++) {
                Peer peer = orderedPeers[i];
                peerIndices[peer.clientId.Get()] = i;
            }
        }

        protected void CleanupPeers() {
            foreach (var peer in peers.Values) {
                if (peer.clientId.Get() > 0) {
                    OnPeerLeft.Invoke(peer.clientId.Get());
                }
            }
            peers.Clear();
            buildPeerIndex();
        }

        /// <summary>
        /// New listeners also receive every peer that has already joined, so late subscribers see
        /// the full peer set.
        /// </summary>
        public void AddPeerJoinedListener(UnityEngine.Events.UnityAction<Peer> action) {
            OnPeerJoined.AddListener(action);
            foreach (Peer p in peers.Values) {
                action(p);
            }
        }

        public void RemovePeerJoinedListener(UnityEngine.Events.UnityAction<Peer> action) {
            OnPeerJoined.RemoveListener(action);
        }

        public void AddPeerLeftListener(UnityEngine.Events.UnityAction<int> action) {
            OnPeerLeft.AddListener(action);
        }

        public void RemovePeerLeftListener(UnityEngine.Events.UnityAction<int> action) {
            OnPeerLeft.RemoveListener(action);
        }

        /// <summary>
        /// A duplicate id is rejected with an error; listeners run before the index rebuild, and
        /// buffered messages from this id are delivered after it.
        /// </summary>
        public void PeerJoined(Peer peer, ushort id) {
            if (peers.ContainsKey(id)) {
                Debug.LogError("Peer ID already exists " + id + " for peer " + peer.id);
                return;
            }
            peers[id] = peer;
            if(debug) {
                Debug.Log("Peer " + id + " joined");
            }
            OnPeerJoined.Invoke(peer);
            buildPeerIndex();
            if (bufferedPeerMessages.ContainsKey(id)) {
                foreach (string message in bufferedPeerMessages[id]) {
                    PeerMessageReceived(id, message);
                }
                bufferedPeerMessages.Remove(id);
            }
        }

        /// <summary>
        /// Same or zero ids are ignored and a clash with another peer is refused; otherwise the old
        /// id is reported as leaving and the peer rejoins under the new id.
        /// </summary>
        public void PeerIdChanged(Peer peer, ushort oldId, ushort newId) {
            if (oldId == newId || newId <= 0) {
                return;
            }
            if (peers.ContainsKey(newId)) {
                Debug.LogError("Peer ID Changed to existing peer " + newId + " for peer " + peer.id + "//" + peer.clientId.Get());
                Debug.LogError("Existing peer " + peers[newId].id + " has client ID " + peers[newId].clientId.Get());
                return;
            }
            if (peers.ContainsKey(oldId)) {
                peers.Remove(oldId);
                OnPeerLeft.Invoke(oldId);
            }
            PeerJoined(peer, newId);
            buildPeerIndex();
        }

        public void PeerLeft(ushort id) {
            if(debug) {
                Debug.Log("Peer " + id + " left");
            }
            OnPeerLeft.Invoke(id);
            peers.Remove(id);
            buildPeerIndex();
        }

        /// <summary>
        /// Messages with source id 0 are dropped; messages from ids not yet in peers are buffered
        /// in arrival order until PeerJoined.
        /// </summary>
        protected void PeerMessageReceived(ushort sourceId, string message) {
            if (sourceId == 0) {
                Debug.LogWarning("Received message from unknown peer");
                return;
            }
            if (!peers.ContainsKey(sourceId)) {
                // peer object may not have been created yet
                if(debug) {
                    Debug.LogWarning("Received message from unknown peer " + sourceId + " - buffering");
                }
                if(!bufferedPeerMessages.ContainsKey(sourceId)) {
                    bufferedPeerMessages[sourceId] = new List<string>();
                }
                bufferedPeerMessages[sourceId].Add(message);
                return;
            }
            peers[sourceId].HandleMessage(message);
        }

        public Dictionary<uint, INetworkTransform> GetTransforms(uint id) {
            if (!transforms.ContainsKey(id)) {
                return null;
            }
            return transforms[id];
        }

        /// <summary>
        /// An id of ~0u, the bit pattern of -1 as an unsigned value, is rejected; a second
        /// transform at the same object id and index replaces the first.
        /// </summary>
        public void RegisterTransform(uint id, uint index, INetworkTransform transform) {
            if (id == ~0u) {
                Debug.LogWarning("RegisterTransform: id is -1 converted to signed 32-bit integer, please use 0 instead.");
                return;
            }
            if (!transforms.ContainsKey(id)) {
                transforms[id] = new Dictionary<uint, INetworkTransform>();
            }
            transforms[id][index] = transform;
        }

        /// <summary>
        /// When an object's last transform is removed, its whole entry goes, so GetTransforms
        /// returns null for it again.
        /// </summary>
        public void UnregisterTransform(uint id, uint index, INetworkTransform transform) {
            if (!transforms.ContainsKey(id)) {
                return;
            }
            transforms[id].Remove(index);
            if (transforms[id].Count == 0) {
                transforms.Remove(id);
            }
        }

        public void UnregisterTransforms(uint id) {
            transforms.Remove(id);
        }

        uint sendIntervalCounter = 0;

        /// <summary>
        /// Each time AccurateInterval.Elapsed reports an interval, the counter advances from 1 up
        /// to sendIntervalMultiplier, returning true only when it equals it and then restarting;
        /// with the default of 5 the counter goes 1, 2, 3, 4, 5 and only the fifth returns true.
        /// </summary>
        protected virtual bool CheckLastSendTime() {
            if (AccurateInterval.Elapsed(Time.unscaledTimeAsDouble, sendInterval, ref lastSendIntervalTime)) {
                if (sendIntervalCounter >= sendIntervalMultiplier) {
                    sendIntervalCounter = 0;
                }
                sendIntervalCounter++;
                return sendIntervalCounter == sendIntervalMultiplier;
            } else {
                return false;
            }
        }

        public void ResetTransforms(uint objectId) {
            Dictionary<uint, INetworkTransform> objectTransforms = null;
            if (transforms.TryGetValue(objectId, out objectTransforms)) {
                foreach (var kav2 in objectTransforms) {
                    kav2.Value.ClearNetworkState();
                }
            }
        }

        /// <summary>
        /// One TransformUpdate message carries the sender id, the current render time and every
        /// transform whose WriteUpdate reports data; it is finished only when at least one did.
        /// </summary>
        protected void SendTransformUpdates() {
            if (CheckLastSendTime()) {
                NetworkWriter writer = StartMessage(Command.TransformUpdate);
                writer.WriteClientId(GetId());
                writer.WriteDouble(now);
                // send all transforms in one message for better batching
                bool haveUpdates = false;
                foreach (var transformGroup in transforms) {
                    // An exception in one object's transforms is logged and the loop moves on to
                    // the next object.
                    try {
                        foreach (var kav2 in transformGroup.Value) {
                            haveUpdates |= kav2.Value.WriteUpdate(writer);
                        }
                    } catch (System.Exception e) {
                        Debug.LogWarning($"Exception writing transform update for {transformGroup.Key}: {e.Message}\nStack Trace: {e.StackTrace}");
                    }
                }
                if (haveUpdates) {
                    EndMessage(writer);
                }
            }

        }

        /// <summary>
        /// The packet is a run of records, each a compressed object id, a compressed transform
        /// index and a transform payload, read until no bytes remain.
        /// </summary>
        protected void HandleTransformUpdate(ushort id, double time, NetworkReader reader) {
            // we use a map of ids to transforms rather than storing it in NetworkObject
            if (id == GetId()) {
                // this happened during development, because we process incoming message
                // before sending transforms
                return;
            }
            while (reader.Remaining > 0) {
                uint objectId = (uint)Compression.DecompressVarUInt(reader);
                uint transformIndex = (uint)Compression.DecompressVarUInt(reader);
                Dictionary<uint, INetworkTransform> objectTransforms = null;
                if (!transforms.TryGetValue(objectId, out objectTransforms)) {
                    if (debug) {
                        Debug.LogError("Received transform update for unknown object " + objectId);
                    }
                    // Unknown objects or indexes still have their payload skipped with
                    // IgnoreUpdate, so the reader stays aligned with the next record.
                    NetworkTransformBase.IgnoreUpdate(reader);
                    continue;
                }
                INetworkTransform transform = null;
                if (!objectTransforms.TryGetValue(transformIndex, out transform)) {
                    if (debug) {
                        Debug.LogError("Received transform update for unknown transform " + objectId + "#" + transformIndex);
                    }
                    NetworkTransformBase.IgnoreUpdate(reader);
                    continue;
                }
                transform.ReadUpdate(reader, time, id);
            }
        }

        /// <summary>
        /// Applies the same offset matrix to every transform registered for the object; unknown ids
        /// do nothing.
        /// </summary>
        public void ApplyTransformOffset(uint objectId, Matrix4x4 offsetMatrix) {
            Dictionary<uint, INetworkTransform> objectTransforms = null;
            if (transforms.TryGetValue(objectId, out objectTransforms)) {
                foreach (var kav2 in objectTransforms) {
                    kav2.Value.ApplyOffset(offsetMatrix);
                }
            }
        }


        /// <summary>
        /// Property layouts already announced to the server, keyed by type name.
        /// </summary>
        protected Dictionary<string, List<PropertyInfo>> types = new Dictionary<string, List<PropertyInfo>>();

        /// <summary>
        /// The first registration of a type name builds its layout from two parallel lists, matched
        /// by index, and sends it; later calls with the same name do nothing until ClearTypes
        /// empties the cache.
        /// </summary>
        public void RegisterType(string name, List<INetworkProperty> properties, List<string> propertyNames) {
            if (types.ContainsKey(name)) {
                return;
            }
            List<PropertyInfo> infos = new List<PropertyInfo>();
            for (int i = 0; i < properties.Count; i++) {
                infos.Add(new PropertyInfo(propertyNames[i], properties[i].GetTypeName(), properties[i].GetAggregateType()));
            }
            types[name] = infos;
            if(debug) {
                Debug.Log("Sending type info message for " + name);
            }
            SendTypeInfoMessage(name, infos);
        }

        /// <summary>
        /// Resends every cached type, called on Ready so the server learns all types known before
        /// the room was ready.
        /// </summary>
        public void SendTypeMesssages() {
            foreach (var kav in types) {
                SendTypeInfoMessage(kav.Key, kav.Value);
            }
        }

        public void ClearTypes() {
            types.Clear();
        }
    }
}
