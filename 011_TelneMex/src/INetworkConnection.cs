/*
 * Combines outgoing messages (INetworkSender) and peer events (IPeerHandlingBehaviour) into one
 * connection contract. On top of these it adds registries of network objects and transforms keyed
 * by uint object id. Objects enter through RegisterObject or RegisterObjectToLink and leave
 * through RemoveRegistration, DeregisterObject or DeregisterLinkedObject. Transforms are
 * registered per object id and uint index, and GetTransforms hands them back as a dictionary.
 * Callers can defer work until an object or the room exists through WhenObjectAppears, WhenReady
 * and the listener add/remove pairs.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace TelneMex
{
    public interface INetworkConnection : INetworkSender, IPeerHandlingBehaviour
    {

        /// <summary>
        /// The client id is a ushort, the same width as the client and owner ids passed to
        /// SendLockMessage and SendSetOwnerMessage.
        /// </summary>
        ushort GetId();
        int GetPeerIndex();
        double GetTime();

        void RegisterObject(NetworkObject obj);
        void RegisterObjectToLink(NetworkObject no);
        NetworkObject GetNetworkObjectById(uint id);
        void RemoveRegistration(NetworkObject obj);
        void DeregisterObject(uint id);
        void DeregisterLinkedObject(string name, uint id, NetworkObject obj);
        void TakeOwnershipOf(uint id);
        void WhenObjectAppears(uint id, Action<NetworkObject> action);
        void AddRoomReadyListener(UnityAction action);
        void RemoveRoomReadyListener(UnityAction action);
        /// <summary>
        /// WhenReady takes a plain Action, while the room-ready listener pair uses UnityAction; the
        /// two are separate delegate types.
        /// </summary>
        void WhenReady(Action callback);
        void AddDisconnectListener(UnityAction action);
        void RemoveDisconnectListener(UnityAction action);
        void SendBytes(byte[] data);
        void HandlePingTimeout();
        /// <summary>
        /// Object ids are uint and property indices are ushort, the same widths INetworkProperty
        /// uses in WriteWithIndexIfChanged and SendSetPropertyMessage.
        /// </summary>
        void RegisterChange(uint objectId,
            ushort propertyIndex, INetworkProperty propertyObject);

        void RegisterTransform(uint id, uint index, INetworkTransform transform);
        void UnregisterTransform(uint id, uint index, INetworkTransform transform);
        void ResetTransforms(uint objectId);
        void ApplyTransformOffset(uint objectId, Matrix4x4 offsetMatrix);

        void UnregisterTransforms(uint id);

        // destroys any object without holder which is wholly owned by the client
        void DestroySceneObjects();

        Dictionary<uint, INetworkTransform> GetTransforms(uint id);

        void RegisterType(string name,
            List<INetworkProperty> properties,
            List<string> propertyNames);
    }
}
