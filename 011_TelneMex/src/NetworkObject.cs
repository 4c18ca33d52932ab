/*
 * Lets a component register itself with a network connection, track ownership and lock state, and
 * signal registration and readiness through UnityEvents. AddNetworkObjectComponent puts creation
 * options in one static slot that the new component's Awake reads, so the order set, AddComponent,
 * clear matters, and every instance shares that slot. Start calls Register, which acts by
 * registration mode. FromLocal claims ownership and registers the object, and Link registers it
 * for linking. LinkFromAncestor finds the nearest ancestor NetworkObject that registers on its
 * own, waits until that ancestor has an id, then registers under "ancestorId/name". The connection
 * then calls OnRegistered, which makes FromLocal objects ready, and OnDestroy deregisters.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace TelneMex
{
    public class NetworkObject : PropertyObject
    {

        /// <summary>
        /// Holds values for the next component to wake. They live only between
        /// SetInitializationOptions and the Awake that reads them.
        /// </summary>
        private class InitializationOptions {
            public INetworkConnection connection;
            public uint id;
            public NetworkRegistrationMode registrationMode;
            public PersistenceLevel persistenceLevel;
            public string networkName;
        }
        /// <summary>
        /// Static and not thread-safe. A non-null value is read and cleared by whichever
        /// NetworkObject runs Awake next.
        /// </summary>
        private static InitializationOptions initializationOptions = null;
        [HideInInspector]  // (hide from Inspector)
        public NetworkRegistrationMode registrationMode;
        protected string networkBaseName = null;
        [HideInInspector]  // (hide from Inspector)
        public PersistenceLevel persistenceLevel = PersistenceLevel.Deletable;
        [SerializeField]
        internal bool owned = false;
        public NetworkDeletionStrategy deletionStrategy = NetworkDeletionStrategy.DestroyGameObject;

        public UnityEvent ownershipChange = new UnityEvent();
        public UnityEvent lockChange = new UnityEvent();
        public UnityEvent registered = new UnityEvent();
        public UnityEvent ready = new UnityEvent();

        // internally static, access not threadsafe
        public static UnityEvent<NetworkObject> saveObjectEvent = new UnityEvent<NetworkObject>();
        public static UnityEvent<NetworkObject> saveObjectDeepEvent = new UnityEvent<NetworkObject>();
        public static UnityEvent<NetworkObject> deleteObjectEvent = new UnityEvent<NetworkObject>();
        /// <summary>
        /// Starting at MinValue lets the first TakeOwnership call pass the half-second debounce.
        /// </summary>
        private DateTime lastOwnershipChange = DateTime.MinValue;
        private bool lockedByMe = false;
        private bool lockedByOther = false;
        /// <summary>
        /// The ancestor this object linked to in Register. Reset and OnDestroy use it to remove the
        /// pending registered listener.
        /// </summary>
        private NetworkObject linkAncestor = null;
        protected bool isReady = false;
        UnityAction ancestorRegisteredListener;
        UnityAction onLockChange;

        public static NetworkObject AddNetworkObjectComponent<T>(GameObject go, NetworkRegistrationMode registrationMode, PersistenceLevel persistenceLevel, string networkName, INetworkConnection connection = null) where T : NetworkObject {
            // AddComponent runs Awake synchronously, and Awake reads these options. An id of 0
            // means no id has been assigned yet.
            SetInitializationOptions(connection, 0, registrationMode, persistenceLevel, networkName);
            NetworkObject ret = go.AddComponent<T>(); // may not be default NetworkObject
            // Cleared again because Awake may not have consumed the options, for example when it
            // returns early for a LinkFromAncestor object. Otherwise they would leak into the next
            // component.
            ClearInitializationOptions();
            return ret;
        }

        internal static void SetInitializationOptions(INetworkConnection connection, uint id, NetworkRegistrationMode registrationMode, PersistenceLevel persistenceLevel, string networkName) {
            initializationOptions = new InitializationOptions();
            initializationOptions.connection = connection;
            initializationOptions.id = id;
            initializationOptions.registrationMode = registrationMode;
            initializationOptions.persistenceLevel = persistenceLevel;
            initializationOptions.networkName = networkName;
        }
        internal static void ClearInitializationOptions() {
            initializationOptions = null;
        }
        public virtual void HandleBlobUpdate(byte blobIndex, uint index, uint updateSize, byte[] data) {
        }
        public bool IsReady() {
            return isReady;
        }
        public void WhenReady(Action callback) {
            // If the object is already ready, the callback runs at once. Otherwise it runs on the
            // next ready event.
            if(isReady) {
                callback();
            } else {
                // having problems with onlyFireOnce, so do it manually
                UnityAction wrappedCallback = null;
                // The wrapper removes itself after its first call, so a later ready event, such as
                // after Reset, does not run the callback again.
                wrappedCallback = () => {
                    callback?.Invoke();
                    ready.RemoveListener(wrappedCallback);
                };
                ready.AddListener(wrappedCallback);
            }
        }
        // this is a little rough: some design assumptions overlap into this in an ambiguous way
        public void Reset() {
            // Returns the object to an unregistered state and registers it again, clearing the id
            // and resetting every property.
            id = 0; // object does not have an assigned id
            foreach (INetworkProperty networkProperty in networkProperties) {
                networkProperty.Reset();
            }
            // A network-created object becomes locally created, so Register then claims ownership
            // and registers it as new.
            if (registrationMode == NetworkRegistrationMode.FromNetwork) {
                registrationMode = NetworkRegistrationMode.FromLocal;
            }
            if(registrationMode == NetworkRegistrationMode.LinkFromAncestor) {
                // Restores the plain GameObject name, dropping the "ancestorId/" prefix, and drops
                // the ancestor so Register searches again.
                networkName = name;
                if(linkAncestor != null && ancestorRegisteredListener != null) {
                    linkAncestor.registered.RemoveListener(ancestorRegisteredListener);
                }
                linkAncestor = null;
            }
            isReady = false;
            Register();
        }
        public bool IsLockedByOther() {
            return lockedByOther;
        }
        public bool IsLockedByMe() {
            return lockedByMe;
        }
        public bool IsOwnedByMe() {
            return owned;
        }
        public bool ShouldKeepOnDisconnect() {
            // Decides whether the object survives losing the connection. Owned Deletable objects
            // and Link objects are kept, and linked children follow their ancestor. Anything else
            // returns false.
            if(persistenceLevel == PersistenceLevel.Deletable) {
                // the only way that an object is somehow added to the network without our knowledge is because it was created in Network,
                // which means it would be Owned by me for sure
                if(IsOwnedByMe()) return true;
            }
            if(registrationMode == NetworkRegistrationMode.Link) return true;
            if(registrationMode == NetworkRegistrationMode.LinkFromAncestor) {
                if(linkAncestor != null) {
                    return linkAncestor.ShouldKeepOnDisconnect();
                }
                return false;
            }
            return false;
        }

        protected virtual void Start() {
            Register();
        }
        protected virtual void OnEnable()
        {
        }
        protected virtual void OnDisable()
        {
        }

        private void Register() {
            // A missing networkName is an error. The type's property list is registered with the
            // connection before the object itself.
            if(networkName == null) {
                throw new Exception("NetworkObject: networkName not set.");
            }
            connection.RegisterType(GetTypeName(), networkProperties, networkPropertyNames);
            if (registrationMode == NetworkRegistrationMode.FromLocal) {
                owned = true;
                connection.RegisterObject(this);
            } else if(registrationMode == NetworkRegistrationMode.Link) {
                connection.RegisterObjectToLink(this);
            } else if(registrationMode == NetworkRegistrationMode.LinkFromAncestor) {
                // The ancestor search skips other LinkFromAncestor objects. A chain of linked
                // children therefore all link to the first ancestor that registers on its own.
                NetworkObject ancestor = FindAncestor();
                if(ancestor == null) throw new Exception("NetworkObject: parent not found for " + gameObject.name);
                networkBaseName = gameObject.name;
                networkName = gameObject.name;
                linkAncestor = ancestor;
                // The link name uses the ancestor's id, and that id only has meaning on the
                // ancestor's connection.
                _connection = ancestor.connection; // the ancestor's id belongs to its connection
                LinkFromAncestor();
            } else {
                // Any other mode leaves the object unowned here.
                owned = false;
            }
        }

        protected override void Awake() {
            // An id of uint.MaxValue is reported as a prefab error and replaced with 0 before
            // base.Awake runs.
            if (id == uint.MaxValue) {
                Debug.LogError("NetworkObject::Awake() with id=4294967295 (that's (uint)-1). Please change your prefab to have id=0. "+
                    "networkName="+networkName+", registrationMode="+registrationMode+", name="+gameObject.name);
                id = 0;
            }
            base.Awake();

            // don't initialize important stuff
            if (registrationMode == NetworkRegistrationMode.LinkFromAncestor) return;

            // Options from AddNetworkObjectComponent or SetInitializationOptions override
            // inspector values. A null networkName option keeps the serialized name. Clearing them
            // here stops a second component from reading the same options.
            if (initializationOptions != null) {
                _connection = initializationOptions.connection;
                id = initializationOptions.id;
                registrationMode = initializationOptions.registrationMode;
                persistenceLevel = initializationOptions.persistenceLevel;
                if (initializationOptions.networkName != null) {
                    networkName = initializationOptions.networkName;
                }
                ClearInitializationOptions();
            } else {
                // Without options, any serialized id is discarded, so the object starts without an
                // assigned id.
                id = 0; // object does not have an assigned id
            }
            // LocalOnly objects use the shared null connection and are owned locally.
            if (registrationMode == NetworkRegistrationMode.LocalOnly) {
                _connection = NullNetworkConnection.GetInstance();
                owned = true;
            }
        }

        /// <summary>
        /// Walks up from the direct parent and returns the first NetworkObject whose mode is not
        /// LinkFromAncestor. It returns null at the root, and any exception is logged and also
        /// gives null.
        /// </summary>
        protected NetworkObject FindAncestor() {
            // does not return self, only ancestors besides LinkFromAncestor
            try {
                Transform t = transform.parent;
                while (t != null) {
                    NetworkObject ancestor = t.GetComponent<NetworkObject>();
                    if (ancestor != null && ancestor.registrationMode != NetworkRegistrationMode.LinkFromAncestor) {
                        return ancestor;
                    }
                    t = t.parent;
                }
            } catch(Exception e) {
                Debug.LogError("FindAncestor: " + e);
            }
            return null;
        }
        private void LinkFromAncestor() {
            if (linkAncestor == null) {
                Debug.LogError("LinkFromAncestor: no ancestor");
                return;
            }
            // Ownership is copied from the ancestor before checking whether the ancestor is
            // registered yet.
            this.owned = linkAncestor.owned;
            // An ancestor with id 0 is not registered yet. This object then listens on the
            // ancestor's registered event and retries from there. Any earlier listener is removed
            // first, so repeated waits do not stack.
            if (linkAncestor.id <= 0) { // wait
                if(ancestorRegisteredListener != null) {
                    linkAncestor.registered.RemoveListener(ancestorRegisteredListener);
                }
                ancestorRegisteredListener = () => {
                    LinkFromAncestor();
                };
                linkAncestor.registered.AddListener(ancestorRegisteredListener);
                return;
            }
            // A "/" in the name suggests the prefix was already added, but it is added again
            // anyway.
            if (networkName.Contains("/")) {
                Debug.LogWarning("LinkFromParent " + networkName+" already linked? Should link to "+linkAncestor.id);
            }
            // Example: ancestor id 12 and name "Handle" give networkName "12/Handle".
            this.networkName = linkAncestor.id.ToString() + "/" + this.networkName;
            // The child always ends up with the ancestor's persistence level, with a warning when
            // the two differed.
            if(persistenceLevel != linkAncestor.persistenceLevel) {
                Debug.LogWarning(networkName+" PersistenceLevel mismatch: "+persistenceLevel+", inheriting ancestor's "+linkAncestor.persistenceLevel);
                persistenceLevel = linkAncestor.persistenceLevel;
            }
            connection.RegisterObjectToLink(this);
            // then the registration
            if (linkAncestor.IsOwnedByMe()) {
                owned = true;
            }
        }
        /// <summary>
        /// The connection calls this once it has accepted the registration. Only FromLocal objects
        /// become ready here. The registered event fires in every mode, and linked children waiting
        /// in LinkFromAncestor listen for it.
        /// </summary>
        internal void OnRegistered() {
            // registrationMode may have changed since Register()
            if (registrationMode == NetworkRegistrationMode.FromLocal) {
                owned = true;
                Ready();
            } else if (registrationMode == NetworkRegistrationMode.Link) {
                // not ready yet
            } else if (registrationMode == NetworkRegistrationMode.LinkFromAncestor) {
                // not ready yet
            }
            registered.Invoke();
        }

        protected virtual void OnDestroy()
        {
            // Dropping the wait on the ancestor keeps a destroyed object from relinking when the
            // ancestor registers later.
            if(linkAncestor != null && ancestorRegisteredListener != null) {
                linkAncestor.registered.RemoveListener(ancestorRegisteredListener);
            }
            Deregister();
        }
        protected void Deregister() {
            // the deletion is a NetworkDeletionStrategy
            if (_connection != null) {
                if (registrationMode == NetworkRegistrationMode.Link ||
                    registrationMode == NetworkRegistrationMode.LinkFromAncestor) {
                    connection.DeregisterLinkedObject(networkName, id, this);
                }else if (owned && id > 0) {
                    connection.DeregisterObject(id);
                }
                // The registration and the transforms for this id are removed in every mode.
                connection.RemoveRegistration(this);
                connection.UnregisterTransforms(id);
            }
            isReady = false;
        }
        /// <summary>
        /// Returns true at once when already owned. Returns false when another client holds the
        /// lock, or when the last ownership change was under 0.5 s ago. An object with id 0 changes
        /// ownership locally only.
        /// </summary>
        public bool TakeOwnership() {
            if (owned) return true;
            if (lockedByOther) return false; // object locked by other
            // debounce
            if ((DateTime.Now - lastOwnershipChange).TotalSeconds < 0.5) {
                return false;
            }
            if(id > 0) {
                connection.TakeOwnershipOf(id);
            }
            // Transforms for this id are reset before ownership is switched on.
            connection.ResetTransforms(id);
            return SetOwnership(true);
        }
        internal bool SetOwnership(bool o) {
            // While locked by me, ownership cannot be released. A release request is turned into
            // keeping ownership, and if the object is already owned the call returns true without
            // firing ownershipChange.
            if (IsLockedByMe()) { // after taking ownership, lock to yourself 
                if (owned) return true;
                o = true; // can't release ownership after locking?
            }
            // From here on, ownershipChange fires on every call, even when the value does not
            // change.
            lastOwnershipChange = DateTime.Now;
            owned = o;
            ownershipChange.Invoke();
            return owned;
        }
        // called when the ownership of the ancestor has changed,
        // but hopefully the ancestor happens to tell all of the children first
        internal void DeriveOwnershipFromAncestor() {
            // Only LinkFromAncestor objects follow the ownership of their nearest independently
            // registered ancestor.
            if(registrationMode == NetworkRegistrationMode.LinkFromAncestor) {
                NetworkObject ancestor = FindAncestor();
                if(ancestor != null) {
                    owned = ancestor.IsOwnedByMe();
                    if (owned) {
                        TakeOwnership();
                    }
                }
            }
        }
        /// <summary>
        /// Both lock flags come from the connection, and lockChange fires after they are set.
        /// </summary>
        internal void SetLockState(bool byMe, bool byOther) {
            this.lockedByMe = byMe;
            this.lockedByOther = byOther;
            lockChange.Invoke();
        }
        /// <summary>
        /// Locking is optimistic: lockedByMe is set locally at once and true is returned. The
        /// callback waits for the next lockChange and gets lockedByMe at that point, so a refusal
        /// that arrives through SetLockedByOther reports false. If already locked by me, the
        /// callback runs at once with true, and if locked by another client, with false.
        /// </summary>
        public bool Lock(Action<bool> callback = null) {
            if (lockedByMe) {
                if (callback != null) callback(lockedByMe);
                // already locked by me
                return true;
            }
            if (lockedByOther) {
                Debug.LogWarning("Cannot lock NetworkObject: locked by other: " + lockedByOther);
                if (callback != null) callback(false);
                return false;
            }
            lockedByMe = true;
            if (callback != null) {
                // The listener removes itself so the callback fires only once.
                onLockChange = () => {
                    lockChange.RemoveListener(onLockChange);
                    callback(lockedByMe);
                };
                lockChange.AddListener(onLockChange);
            }
            // An object without an id sends no lock message, so the lock stays local.
            if(id > 0) {
                connection.SendLockMessage(id, connection.GetId());
            }
            return true;
        }
        public void Unlock() {
            // Only the holder can unlock. The unlock is sent for the current id and lockChange
            // fires.
            if (lockedByOther || !lockedByMe) {
                // can't unlock; locked by other, or not locked by me
                return;
            }
            lockedByMe = false;
            connection.SendUnlockMessage(id);
            lockChange.Invoke();
        }
        /// <summary>
        /// A lock change from another client always clears lockedByMe, so a pending Lock callback
        /// receives false.
        /// </summary>
        internal void SetLockedByOther(bool l) {
            lockedByOther = l;
            lockedByMe = false;
            lockChange.Invoke();
        }
        internal void Ready() {
            // isReady becomes true at once, but the ready event waits until the connection itself
            // is ready.
            isReady = true;
            connection.WhenReady(() => {
                ready.Invoke();
            });
        }
    }
}
