/*
 * Sends the GameObject's world position and rotation as a UTF-8 JSON UDP datagram, shaped
 * {"pos":[x,y,z],"rot":[x,y,z,w]}. It sends only when either value differs from the last one sent,
 * checked once per frame. Init adds the component to a GameObject and sets the target host and
 * port.
 */
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using System.Net.Sockets;


namespace IxsaRa.Utility
{
    public class UDPTransformSender : MonoBehaviour
    {
        public string targetHost = "127.0.0.1";
        public int targetPort = 1234;

        private UdpClient udpClient;
        private Vector3 lastPosition;
        private Quaternion lastRotation;
      

        public static void Init(GameObject cameraGO, string host, int port)
        {
            // Host and port are set in the same call, before Start runs, so the first datagram
            // already uses them.
            UDPTransformSender trackingSender = cameraGO.AddComponent<UDPTransformSender>();
            trackingSender.targetHost = host;
            trackingSender.targetPort = port;

            Debug.Log("Initialized UDPTransformSender");
        }
        void Start()
        {
            udpClient = new UdpClient();

            // Uses the starting pose as the baseline, so nothing is sent until the object first
            // moves or turns.
            lastPosition = transform.position;
            lastRotation = transform.rotation;
        }

        void OnDestroy()
        {
            udpClient.Close();
        }

        void Update()
        {
            if (TransformChanged())
            {
                SendTransformMessage();
            }
        }

        bool TransformChanged()
        {
            // Unity's != on Vector3 and Quaternion compares approximately, so extremely small
            // changes do not trigger a send.
            return transform.position != lastPosition || transform.rotation != lastRotation;
        }

        void SendTransformMessage()
        {
            // Stores the new baseline before sending, so each pose is sent once.
            lastPosition = transform.position;
            lastRotation = transform.rotation;

            var data = new TransformData();
            data.pos = new float[] { lastPosition.x, lastPosition.y, lastPosition.z };
            data.rot = new float[] { lastRotation.x, lastRotation.y, lastRotation.z, lastRotation.w };

            string json = JsonUtility.ToJson(data);
            byte[] packet = Encoding.UTF8.GetBytes(json);
            // UDP sends one datagram with no delivery confirmation.
            udpClient.Send(packet, packet.Length, targetHost, targetPort);
        }

        [System.Serializable]
        class TransformData
        {
            public float[] pos;
            public float[] rot;
        }
    }
}
