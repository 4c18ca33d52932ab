/*
 * Serializes a transform in two ways: an update pair (WriteUpdate returns a bool) and a full
 * Write/Read pair. Both reads also take a time and a client id. ClearNetworkState, Teleport and
 * ApplyOffset act without a reader or writer.
 */
using UnityEngine;
using UnityEngine.Events;
using Newtonsoft.Json.Linq;

namespace TelneMex
{
    public interface INetworkTransform
    {
        bool WriteUpdate(NetworkWriter writer);
        void ReadUpdate(NetworkReader reader,
            double time,
            ushort clientId);

        void Write(NetworkWriter writer);
        void Read(NetworkReader reader,
            double time,
            ushort clientId);

        void ClearNetworkState();

        void Teleport();
        void ApplyOffset(Matrix4x4 offsetMatrix);
    }
}
