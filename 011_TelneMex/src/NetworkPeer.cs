/*
 * Represents a user as a networked object that carries a client id, a user name and a list of
 * per-client status entries as network properties. When the owning instance becomes ready, it
 * publishes its connection id and subscribes to disconnect, peer-joined and peer-left events. It
 * keeps a status entry per joined peer and follows each peer's status changes. Status changes go
 * out through the status property from Update, at most every 0.3 s, while a peer leaving is pushed
 * at once. Setting a new nonzero client id reports the change to the connection and starts
 * negotiations.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace TelneMex
{
    /// <summary>
    /// Pairs a client id with that client's status. These entries are the values the status
    /// property syncs.
    /// </summary>
    public class PeerStatusKVP {
        public ushort id;
        public PeerStatus status;
        public PeerStatusKVP(ushort id, PeerStatus status = PeerStatus.Unknown) { 
            this.id = id; 
            this.status = status; 
        }
    }

    // a network object, not necessarily synced with the current user, representing another user
    public class Peer : NetworkObject
	{
        /// <summary>
        /// A static flag shared by all peers, set when a user name or a status list arrives.
        /// </summary>
        public static bool statusChanged = false;
        /// <summary>
        /// The client id last applied by UpdateClientId, used for sending messages and for
        /// PeerLeft. OnDisconnect resets it to 0.
        /// </summary>
        private ushort _clientId = 0;
        public NetworkProperty<ushort> clientId;
        public NetworkProperty<string> userName;
        public Transform headTransform;

        // NetworkStatusMenu
        // management of Status
        // used for file/model downloading status. 
        private Dictionary<int, PeerStatusKVP> statusDict = new Dictionary<int, PeerStatusKVP>();
        public List<PeerStatusKVP> statusList = new List<PeerStatusKVP>();

        // events for when this peers status changes
        UnityEvent<Peer, PeerStatus> OnStatusChange = new UnityEvent<Peer, PeerStatus>();
        UnityEvent<Peer, string> OnStatusMessage = new UnityEvent<Peer, string>();

        // status for the user we represent
        public PeerStatus status = PeerStatus.Unknown;
        NetworkProperty<List<PeerStatusKVP>> statusProperty;
        /// <summary>
        /// Starts true, and lastUpdate starts at MinValue, so the first Update pushes the list at
        /// once.
        /// </summary>
        private bool changed = true;
        private DateTime lastUpdate = DateTime.MinValue;

        // called whether remote or local
        public void UpdateStatus(PeerStatus newStatus) {
		// A repeated status is ignored, so listeners only hear real changes.
		if(status == newStatus) return;
		status = newStatus;
		OnStatusChange.Invoke(this, status);
	}
	public void AddStatusChangeListener(UnityAction<Peer, PeerStatus> action) {
		OnStatusChange.AddListener(action);
	}
	public void RemoveStatusChangeListener(UnityAction<Peer, PeerStatus> action) {
		OnStatusChange.RemoveListener(action);
	}

        protected override void Awake() {
            // The properties are added before base.Awake runs.
            clientId = new NetworkProperty<ushort>(
                (ushort id) => { UpdateClientId(id); }
            );
            AddProperty("clientId", clientId);

            // called when this peer's name is set
            userName = new NetworkProperty<string>(
                (string name) => { statusChanged = true; }, "anon"
            );
            AddProperty("userName", userName);

            // A received list replaces statusList. The current list also serves as the initial
            // value.
            statusProperty = new NetworkProperty<List<PeerStatusKVP>>((List<PeerStatusKVP> list) => { statusList = list; statusChanged = true; }, statusList);
            AddProperty("status", statusProperty);

            // Only the owning instance publishes its id and subscribes. The flag keeps a second
            // ready event from adding the listeners twice.
            ready.AddListener(() => {
                if(IsOwnedByMe()) {
                    clientId.Set(connection.GetId());
                    if(!listenersRegistered) {
                        connection.AddDisconnectListener(OnDisconnect);
                        connection.AddPeerJoinedListener(OnPeerJoined);
                        connection.AddPeerLeftListener(OnPeerLeft);
                        listenersRegistered = true;
                    }
                }
            });
            base.Awake();
        }
        private void OnDisconnect() {
            // Both the cached id and the property go to 0. UpdateClientId ignores 0, so no id
            // change is reported.
            _clientId = 0;
            clientId.Set(0);
        }
        private void UpdateClientId(ushort id) {
            // Example: 0 is ignored and an unchanged id is ignored, while going from 3 to 5
            // reports old 3 and new 5.
            if(_clientId == id || id <= 0) return; // no change, or not initialized
            connection.PeerIdChanged(this, _clientId, id);
            _clientId = id;
            StartNegotiations();
        }
        protected virtual void StartNegotiations() {
            Debug.Log("Unimplemented StartNegotiations " + id);
        }
        protected override void OnDestroy() {
            base.OnDestroy();
            if(_connection != null) {
                // clientId is set to the last valid id
                connection.PeerLeft(_clientId);
            }
            clientId.Set(0);
        }

        public virtual void HandleMessage(string message) {
            Debug.Log("Unhandled peer message " + message + ", from peer " + id + "/" + _clientId);
        }

        public void SendPeerMessage(string message) {
            // No message is sent until a client id is known.
            if(_clientId <= 0) {
                Debug.LogError("Cannot send message to peer " + _clientId);
                return;
            }
            connection.SendPeerMessage(_clientId, message);
        }

        private bool listenersRegistered = false;

        private void OnPeerJoined(Peer peer) {
            ushort theirId = peer.clientId.Get();
            PeerStatusKVP kvp = new PeerStatusKVP(theirId, PeerStatus.Unknown);
            // Entries are keyed by the joining peer's client id. A repeated join replaces the
            // dictionary entry but adds another list entry.
            statusDict[theirId] = kvp;
            statusList.Add(kvp);
            peer.AddStatusChangeListener(OnPeerStatusChange);
        }
        private void OnPeerLeft(int id) {
            // Removes every entry with that id and pushes the list at once instead of waiting for
            // Update.
            statusDict.Remove(id);
            statusList.RemoveAll(x => x.id == id);
            statusProperty.Set(statusList);
        }

        protected virtual void Update() {
            if(changed) {
                // Pushes pending status changes at most once every 0.3 s.
                if((DateTime.Now - lastUpdate).TotalSeconds > 0.3) {
                    statusProperty.Set(statusList);
                    lastUpdate = DateTime.Now;
                    changed = false;
                }
            }
        }
        private void OnPeerStatusChange(Peer peer, PeerStatus status) {
            // Only peers with an entry are updated. The entry is the same object as the one in
            // statusList, so the next push in Update carries the new status.
            if(statusDict.ContainsKey(peer.clientId.Get())) {
                statusDict[peer.clientId.Get()].status = status;
                changed = true;
            }
        }
    }
}
