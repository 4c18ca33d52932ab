using System.Threading.Tasks;
using TelneMex;
using UnityEngine;

namespace IxsaRa.Core
{
    /// <summary>
    /// Singleton giving the application its room-server connection (TelneMex). Networking can be
    /// switched off, which disables the connection object; WaitUntilRoomReady completes once the
    /// connection reports the room as ready.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager instance { get; private set; }

        public NetworkConnection networkConnection;

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }
            instance = this;

            if (networkConnection == null)
            {
                networkConnection = GetComponentInChildren<NetworkConnection>(true);
            }
        }

        public void EnableNetworking(bool flag)
        {
            PlayerPrefs.SetInt("NetworkingEnabled", flag ? 1 : 0);
            networkConnection.gameObject.SetActive(flag);
        }

        /// <summary>Completes (on the main thread) when the room is ready; at once if it already is.</summary>
        public Task WaitUntilRoomReady()
        {
            var tcs = new TaskCompletionSource<bool>();
            networkConnection.WhenReady(() => tcs.TrySetResult(true));
            return tcs.Task;
        }
    }
}
