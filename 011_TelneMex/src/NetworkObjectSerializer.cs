/*
 * Converts NetworkObject references to and from their numeric ids, both as strings and on the
 * wire. Ids are resolved through the connection this serializer belongs to. Id 0 stands for null
 * in both directions. Reading from the wire works only asynchronously: readAsync passes the object
 * to a callback at once if it is known, or defers the callback until the connection reports that
 * id. GetInstance keeps one serializer per connection in a static dictionary.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace TelneMex
{
    public class NetworkObjectSerializer : ISerializer<NetworkObject>
    {
        INetworkConnection connection;

        public NetworkObjectSerializer(INetworkConnection c) {
            connection = c;
        }

        /// <summary>
        /// Shared by all callers and keyed by connection, so each reference resolves against its
        /// own connection's objects.
        /// </summary>
        private static Dictionary<INetworkConnection, NetworkObjectSerializer> perConnectionInstances = new Dictionary<INetworkConnection, NetworkObjectSerializer>();

        public string ToString(NetworkObject value)
        {
            if (!value) {
                return "0";
            }
            return value.id.ToString();
        }

        public NetworkObject FromString(string s)
        {
            // uint.Parse throws on text that is not a non-negative integer. "0" maps back to null,
            // mirroring ToString.
            uint id = uint.Parse(s);
            if (id == 0)
            {
                return null;
            }
            var c = connection.GetNetworkObjectById(id);
            // An id the connection does not know is logged as a warning and returned as null.
            if (c == null)
            {
                Debug.LogWarning("NetworkObjectSerializer.FromString could not find object with id " + id);
            }
            return c;
        }

        public JToken ToJson(NetworkObject value) {
            throw new NotImplementedException("NetworkObjects cannot (yet) be serialized");
        }

        public NetworkObject FromJson(JToken json) {
            throw new NotImplementedException("NetworkObjects cannot (yet) be deserialized");
        }

        public void write(NetworkWriter writer, NetworkObject value) {
            if (value) {
                writer.WriteObjectId(value.id);
            } else {
                writer.WriteObjectId(0);
            }
        }

        public NetworkObject read(NetworkReader reader) {
            throw new Exception("NetworkObjectSerializer cannot read() synchronously; use readAsync()");
        }

        /// <summary>
        /// The id is consumed from the reader before the callback runs, so the reader can move on
        /// even when resolution is deferred.
        /// </summary>
        public void readAsync(NetworkReader reader, Action<NetworkObject> callback) {
            uint id = reader.ReadObjectId();
            if (id == 0) {
                callback(null);
                return;
            }
            var obj = connection.GetNetworkObjectById(id);
            if (obj) {
                callback(obj);
            } else {
                // The object is not known locally yet, so the callback is registered with the
                // connection to run when that id appears.
                connection.WhenObjectAppears(id, callback);
            }
            return;
        }

        public static NetworkObjectSerializer GetInstance(INetworkConnection connection)
        {
            // A null connection falls back to NetworkConnectionBase.GetInstance() before the
            // dictionary lookup.
            if (connection == null)
            {
                connection = NetworkConnectionBase.GetInstance();
            }
            if (!perConnectionInstances.ContainsKey(connection))
            {
                perConnectionInstances[connection] = new NetworkObjectSerializer(connection);
            }
            return perConnectionInstances[connection];
        }

        public string GetTypeName()
        {
            return "NetworkObject";
        }
    }
}
