using TelneMex;
using UnityEngine;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>The room connection of a scene with no room server reachable, and scene objects set to run locally.</summary>
    internal static class Offline
    {
        public static NetworkConnection Connection()
        {
            var go = new GameObject("Network");
            go.SetActive(false);
            var connection = go.AddComponent<NetworkConnection>();
            connection.serverAddress = "ws://127.0.0.1:9/";
            go.SetActive(true);
            return connection;
        }

        /// <summary>What the scene sets on a NetworkObject before its Awake: a name and local-only registration.</summary>
        public static T Local<T>(T obj, string networkName) where T : NetworkObject
        {
            obj.networkName = networkName;
            obj.registrationMode = NetworkRegistrationMode.LocalOnly;
            return obj;
        }
    }
}
