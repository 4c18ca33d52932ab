using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace TelneMex {
public class NullNetworkConnection : INetworkConnection, INetworkSender, IPeerHandlingBehaviour {

  // Singleton
  protected static NullNetworkConnection _instance;

  /// <summary>
  /// Keyed by object id. Because GetId always returns 0, every registration uses key 0, so this
  /// holds at most one entry.
  /// </summary>
  private Dictionary<uint, NetworkObject> objects = new Dictionary<uint, NetworkObject>();

  /// <summary>
  /// The first call creates the shared instance, and later calls return that same object, typed as
  /// the connection interface.
  /// </summary>
  public static INetworkConnection GetInstance() {
    if (_instance == null) {
      _instance = new NullNetworkConnection();
    }
    return _instance;
  }

  /* We don't have an id - just use the first one */
  public ushort GetId() {
    return 0;
  }

  /// <summary>
  /// Fixed at -1, because no peers are tracked here.
  /// </summary>
  public int GetPeerIndex() {
    return -1;
  }

  public double GetTime() {
    return -1;
  }

  /* Objects */
  public void RegisterObject(NetworkObject obj) {
    // Overwrites whatever id the object already had with 0. Registering object A and then object B
    // leaves only B in the dictionary under key 0.
    obj.id = this.GetId();
    objects[obj.id] = obj;
  }

  public void RegisterObjectToLink(NetworkObject no) {
    RegisterObject(no);
  }

  public NetworkObject GetNetworkObjectById(uint id) {
    // The dictionary indexer throws KeyNotFoundException for an unregistered id, which is any id
    // other than 0, or 0 before anything is registered.
    return objects[id];
  }


  /* Object Registration */
  public void RemoveRegistration(NetworkObject obj) {
    // Leaves the object in the dictionary; only DeregisterObject removes entries.
    return;
  }

  public void DeregisterObject(uint id) {
    // For an id that is not present, Remove returns false and changes nothing.
    objects.Remove(id);
  }

  public void DeregisterLinkedObject(string name, uint id, NetworkObject obj) {
    DeregisterObject(id);
  }

  public void TakeOwnershipOf(uint id) {
    /* No op */
  }

  public void WhenObjectAppears(uint id, Action<NetworkObject> action) {
    /* No op */
  }


  /* Listeners */
  public void AddRoomReadyListener(UnityAction action) {
    // Invokes the callback at once instead of storing it, so RemoveRoomReadyListener has nothing
    // to remove.
    action();
  }

  public void RemoveRoomReadyListener(UnityAction action) {}

  public void AddDisconnectListener(UnityAction action) {}

  public void RemoveDisconnectListener(UnityAction action) {}

  public void AddPeerJoinedListener(UnityAction<Peer> action) {}

  public void RemovePeerJoinedListener(UnityAction<Peer> action) {}

  public void AddPeerLeftListener(UnityAction<int> action) {}

  public void RemovePeerLeftListener(UnityAction<int> action) {}

  /* Peer Updates */
  public void PeerJoined(Peer peer, ushort id) {}
  public void PeerIdChanged(Peer peer, ushort oldId, ushort newId) {}
  public void PeerLeft(ushort id) {}


  /* Ping Messages */
  public void SendPingMessage(uint id) {}
  public void SendPongMessage(uint id) {}
  public void HandlePingTimeout() {}


  /* Object Messages */
  public void SendRequestIdSpaceMessage(byte size) {}
  public void SendTypeInfoMessage(string name, List<PropertyInfo> properties) {}
  public void SendRegisterMessage(NetworkObject obj, double timestamp, bool linked, uint id = 0) {}
  public void SendDeleteMessage(uint id) {}
  public void SendLockMessage(uint id, ushort clientId) {}
  public void SendUnlockMessage(uint id) {}
  public void SendSetPropertyMessage<T>(uint id, ushort propertyIndex, T value, ISerializer<T> serializer) {}
  public void SendSetOwnerMessage(uint id, ushort owner) {}

  /* Custom Messages */
  public void SendPeerMessage(ushort id, string value) {}
  public void SendBytes(byte[] data) {}

  /* Transforms */
  public void RegisterChange(uint objectId, ushort propertyIndex, INetworkProperty propertyObject) {}
  public void RegisterTransform(uint id, uint index, INetworkTransform transform) {}
  public void UnregisterTransform(uint id, uint index, INetworkTransform transform) {}
  public void UnregisterTransforms(uint id) {}
  public void ResetTransforms(uint objectId) {}
  public void RegisterType(string name, List<INetworkProperty> properties, List<string> propertyNames) {}
  public Dictionary<uint, INetworkTransform> GetTransforms(uint id) {
    // Returns null rather than an empty dictionary, so callers must check for null before
    // iterating.
    return null;
  }
  public virtual void ApplyTransformOffset(uint objectId, Matrix4x4 offsetMatrix) {}

  public void SendRaw(byte[] data) {}

  /* Helpers */
  public void EndMessage(NetworkWriter writer) {}

  public void DestroySceneObjects() {}

  /// <summary>
  /// The callback is never invoked here, unlike listeners passed to AddRoomReadyListener.
  /// </summary>
  public void WhenReady(Action callback) { }
}
}
