using System.Collections.Generic;
using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// Encodes every client-to-server message: one Command byte, then the fields in the order the
    /// server (and ProcessIncoming for the server's replies) reads them. Subclasses only move bytes.
    /// </summary>
    public abstract class NetworkSender : MonoBehaviour, INetworkSender {
        public abstract void SendBytes(byte[] data);

        public NetworkWriter StartMessage(Command command) {
            NetworkWriter writer = new NetworkWriter();
            writer.WriteByte((byte)command);
            return writer;
        }

        public void EndMessage(NetworkWriter writer) {
            SendBytes(writer.ToArray());
        }

        ushort OwnClientId() {
            return this is INetworkConnection connection ? connection.GetId() : (ushort)0;
        }

        public void SendRequestIdSpaceMessage(byte size) {
            NetworkWriter writer = StartMessage(Command.RequestIdSpace);
            writer.WriteByte(size);
            EndMessage(writer);
        }

        public void SendPingMessage(uint id) {
            NetworkWriter writer = StartMessage(Command.Ping);
            writer.WriteBlittable(id);
            EndMessage(writer);
        }

        public void SendPongMessage(uint id) {
            NetworkWriter writer = StartMessage(Command.Pong);
            writer.WriteBlittable(id);
            EndMessage(writer);
        }

        /// <summary>
        /// Type name, varint count, then per property its name, type name and aggregate type byte;
        /// the server needs the aggregate types to combine contributions.
        /// </summary>
        public void SendTypeInfoMessage(string name, List<PropertyInfo> properties) {
            NetworkWriter writer = StartMessage(Command.TypeInfo);
            writer.WriteString(name);
            Compression.CompressVarUInt(writer, (uint)properties.Count);
            foreach (PropertyInfo info in properties) {
                writer.WriteString(info.name);
                writer.WriteString(info.typeName);
                writer.WriteByte((byte)info.aggregateType);
            }
            EndMessage(writer);
        }

        /// <summary>
        /// Same layout as the Register the server sends (see HandleRegister): id (0 when linking by
        /// name), name, type name, mask byte with the persistence level and the owner/locker/linked
        /// bits, the ids those bits announce, then transforms and the changed properties.
        /// </summary>
        public void SendRegisterMessage(NetworkObject obj, double timestamp, bool linked, uint id = 0u) {
            NetworkWriter writer = StartMessage(Command.Register);
            writer.WriteObjectId(id);
            writer.WriteString(obj.networkName);
            writer.WriteString(obj.GetTypeName());
            bool owned = obj.IsOwnedByMe();
            bool locked = obj.IsLockedByMe();
            byte mask = (byte)((int)obj.persistenceLevel & 0x0f);
            if (owned) {
                mask |= 1 << 7;
            }
            if (locked) {
                mask |= 1 << 6;
            }
            if (linked) {
                mask |= 1 << 5;
            }
            writer.WriteByte(mask);
            if (owned) {
                writer.WriteClientId(OwnClientId());
            }
            if (locked) {
                writer.WriteClientId(OwnClientId());
            }
            obj.WriteTransforms(writer, timestamp);
            obj.WriteProperties(writer);
            EndMessage(writer);
            // The server combines aggregate properties from SetProperty contributions only, so our
            // starting contribution follows the registration.
            if (id != 0 && this is INetworkConnection connection) {
                for (ushort i = 0; i < obj.networkProperties.Count; i++) {
                    if (obj.networkProperties[i].GetAggregateType() != AggregateType.NONE) {
                        obj.networkProperties[i].SendSetPropertyMessage(connection, id, i);
                    }
                }
            }
        }

        public void SendDeleteMessage(uint id) {
            NetworkWriter writer = StartMessage(Command.Delete);
            writer.WriteObjectId(id);
            EndMessage(writer);
        }

        public void SendLockMessage(uint id, ushort clientId) {
            NetworkWriter writer = StartMessage(Command.Lock);
            writer.WriteObjectId(id);
            writer.WriteClientId(clientId);
            EndMessage(writer);
        }

        public void SendUnlockMessage(uint id) {
            NetworkWriter writer = StartMessage(Command.Unlock);
            writer.WriteObjectId(id);
            EndMessage(writer);
        }

        /// <summary>
        /// The value runs to the end of the message, so the server can keep it as opaque bytes.
        /// </summary>
        public void SendSetPropertyMessage<T>(uint id, ushort propertyIndex, T value, ISerializer<T> serializer) {
            NetworkWriter writer = StartMessage(Command.SetProperty);
            writer.WriteObjectId(id);
            writer.WriteUShort(propertyIndex);
            serializer.write(writer, value);
            EndMessage(writer);
        }

        public void SendSetOwnerMessage(uint id, ushort owner) {
            NetworkWriter writer = StartMessage(Command.SetOwner);
            writer.WriteObjectId(id);
            writer.WriteClientId(owner);
            EndMessage(writer);
        }

        /// <summary>
        /// id is the receiving client; the server swaps in the sender's id when it passes it on.
        /// </summary>
        public void SendPeerMessage(ushort id, string value) {
            NetworkWriter writer = StartMessage(Command.PeerMessage);
            writer.WriteClientId(id);
            writer.WriteString(value);
            EndMessage(writer);
        }

        public void SendRaw(byte[] data) {
            SendBytes(data);
        }
    }
}
