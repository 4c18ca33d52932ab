/*
 * Receives binary messages over a WebSocket connection and turns each one into a list of 3D points
 * for listeners of OnDataReceived. Connect reuses or adds a WebSocketConnection on the same
 * object, copies serverAddress onto it and subscribes OnMessage. Each message is parsed with
 * SimpleNetworkReader, a forward-only cursor over the byte array, and its scaled points are raised
 * as one event per message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using IxsaRa.Database;

namespace Branoza
{
    public class FBGSReceiver : MonoBehaviour
    {
        public string serverAddress = "";

        public UnityEvent<List<Vector3>> OnDataReceived = new UnityEvent<List<Vector3>>();

        /// <summary>
        /// Scale applied to each raw signed 16-bit coordinate: with 0.001, a raw 1500 becomes 1.5,
        /// and the full range -32768..32767 maps to about -32.8..32.8.
        /// </summary>
        public float divisor = 0.001f;

        private WebSocketConnection _connection;

        public void Connect()
        {
            // Connect to string
            _connection = GetComponent<WebSocketConnection>();
            if (_connection == null)
            {
                _connection = gameObject.AddComponent<WebSocketConnection>();
            }
            // The address is copied only here, so serverAddress has to be set before Connect is
            // called.
            _connection.serverAddress = serverAddress;
            _connection.debug = true;
            _connection.OnMessage += OnMessage;
            _connection.Connect();
        }

        private void OnMessage(byte[] bytes)
        {
            // The layout is a 2-byte ID that is read only to skip it, a 2-byte record count, then
            // three 2-byte signed values x, y, z per record, so n records need 4 + 6n bytes. A
            // shorter message makes the reader throw, and no event is raised for it.
            var reader = new SimpleNetworkReader(bytes);
            reader.ReadUInt16LE(); // 1 MessageID
            ushort numRecords = reader.ReadUInt16LE(); // 2 Number of records
            var list = new List<Vector3>();
            // A count of 0 still raises the event, with an empty list.
            for (int i = 0; i < numRecords; i++)
            {
                float x = (float)reader.ReadInt16LE() * divisor; // 2
                float y = (float)reader.ReadInt16LE() * divisor; // 2 + 2
                float z = (float)reader.ReadInt16LE() * divisor; // 2 + 2 + 2
                list.Add(new Vector3(x, y, z));
            }

            OnDataReceived.Invoke(list);
        }

        void OnDestroy()
        {
            if (_connection != null)
            {
                // Detaching the handler stops a connection component left on the object from
                // calling into this destroyed receiver.
                _connection.OnMessage -= OnMessage;
            }
        }
    }

    public class SimpleNetworkReader
    {
        private byte[] buffer;
        private int offset;

        public SimpleNetworkReader(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            this.buffer = buffer;
            this.offset = 0;
        }

        public ushort ReadUInt16LE()
        {
            // Fewer than 2 remaining bytes throws before anything is read, and offset stays
            // unchanged.
            if (offset + 2 > buffer.Length)
            {
                throw new InvalidOperationException("Buffer underflow while reading UInt16LE");
            }

            // Read 2 bytes and advance the offset
            ushort result = BitConverter.ToUInt16(buffer, offset);
            offset += 2;
            return result;
        }

        public short ReadInt16LE()
        {
            if (offset + 2 > buffer.Length)
            {
                throw new InvalidOperationException("Buffer underflow while reading Int16LE");
            }

            // Read 2 bytes and advance the offset
            short result = BitConverter.ToInt16(buffer, offset);
            offset += 2;
            return result;
        }
    }
}
