/*
 * Has one send method per outgoing message kind, mirroring the Command members from RequestIdSpace
 * to PeerMessage. SendRaw takes bytes that are already encoded.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TelneMex
{
    public interface INetworkSender
    {
        void SendRequestIdSpaceMessage(byte size);

        void SendPingMessage(uint id);
        void SendPongMessage(uint id);
        void SendTypeInfoMessage(
            string name, List<PropertyInfo> properties);
        void SendRegisterMessage(NetworkObject obj, double timestamp, bool linked, uint id = 0u);
        void SendDeleteMessage(uint id);
        void SendLockMessage(uint id, ushort clientId);
        void SendUnlockMessage(uint id);
        /// <summary>
        /// The ISerializer for T is passed with the value, so this one generic method can send a
        /// property of any type.
        /// </summary>
        void SendSetPropertyMessage<T>(
            uint id, ushort propertyIndex,
            T value, ISerializer<T> serializer);
        void SendSetOwnerMessage(uint id, ushort owner);
        void SendPeerMessage(ushort id, string value);
        void SendRaw(byte[] data);
    }
}
