using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using HybridWebSocket;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TelneMex
{
    /// ------------------------------------
    /// A game object to communicate with a server.
    ///
    /// We use this to synchronize:
    ///  * NetworkObject properties
    ///  * NetworkObject transforms
    /// and to reconnect the websocket when the connection is lost.
    /// ------------------------------------

    [DefaultExecutionOrder(-5000)]
    public class NetworkConnection : NetworkConnectionBase
    {
        public string licenseID = "";
        public string licenseKey = "";
        public bool connected;
        private bool connecting;
        private bool closing;
        private bool cleaning;
        private bool applicationQuitting;

        public string serverAddress = "wss://server.example/room/main/";

        /// <summary>
        /// Filled by SendBytes and drained by SendOutgoingMessages within the per-period byte
        /// budget. Anything still queued is dropped on cleanup.
        /// </summary>
        private ConcurrentQueue<byte[]> outgoingMessages = new ConcurrentQueue<byte[]>();
        private WebSocket ws;

        private int maxBytesPerPeriod;
        private int bytesSentThisPeriod;
        private int bytesSentThisSecond;
        public float bandwidthLimitMbps = 0.5f; // 0.5 Mbit/s
        /// <summary>
        /// Static, so every connection shares one clock for timestamping incoming messages.
        /// </summary>
        private static readonly Stopwatch stopwatch = Stopwatch.StartNew();
        /// <summary>
        /// About one 60 Hz frame, in seconds.
        /// </summary>
        private static float throttlePeriod = 0.016666668f;


        public void SetBandwidthLimitMbps(float v)
        {
            bandwidthLimitMbps = v;
            // Converts Mbit/s to a byte budget per throttle period, where one Mbit is 1,048,576
            // bits. For example, 0.5 Mbit/s gives 1048576 * 0.5 / 8 = 65536 bytes/s, times 1/60 s,
            // which is 1092 bytes per period.
            maxBytesPerPeriod = (int)(1.0485760e6f * bandwidthLimitMbps /8 * throttlePeriod);
        }

        void OnValidate() => SetBandwidthLimitMbps(bandwidthLimitMbps);

        IEnumerator ReconnectSoon()
        {
            // Held true during the wait so Update's recovery check doesn't start another
            // ReconnectSoon every frame.
            connecting = true;
            yield return new WaitForSeconds(3);
            connecting = false;
            TryConnect();
        }

        protected override void Awake()
        {
            // start MainThreadActionQueue before we need it
            _ = MainThreadActionQueue.Instance;

            base.Awake();
        }

        void Start() => SetBandwidthLimitMbps(bandwidthLimitMbps);

        public override void Connect()
        {
            StartCoroutine(ResetBytesCounterRoutine());
            if(printStatistics)
            {
                StartCoroutine(ResetAndPrintStatisticsRoutine());
            }
            closing = false;
            TryConnect();
        }

        void TryConnect()
        {
            double t = 0;
            // Only one socket attempt at a time. Any of these flags means a connect, close or
            // cleanup is still in progress.
            if (connected || closing || connecting || cleaning)
            {
                Debug.LogWarning("TryConnect, but already/still " + (connecting ? "connecting" : (connected ? "connected" : (closing ? "closing" : "cleaning"))));
                return;
            }

            connecting = true;
            if (debug) Debug.Log("Connecting...");
            ws = WebSocketFactory.CreateInstance(serverAddress);

            // ws.Connect() can block without returning if the domain name does not exist, a DNS failure could take ~15 seconds to return
            // start timeout routine to avoid waiting for a DNS failure
            StartConnectionTimeoutCheck(ws);

            ws.OnOpen += () =>
            {
                if (debug) Debug.Log("ws Open (" + serverAddress + ")");
                connected = true;
                connecting = false;
            };

            ws.OnError += (e) =>
            {
                Debug.LogWarning("WebSocket Error: " + e + " (" + serverAddress + ")");
                connecting = false;
            };

            ws.OnClose += (e) =>
            {
                connected = false;
                connecting = false;
                if (debug) Debug.Log("ws Close (" + serverAddress + "): " + e);

                // OnClose may fire more than once. The cleaning flag makes sure cleanup is
                // scheduled only once.
                if (cleaning) return;
                cleaning = true;

                // While quitting, skip cleanup so no reconnect is scheduled.
                if (applicationQuitting) return;
                // run cleanup on main thread, parent object could already be destroyed
                RunInMainThread(() =>
                {
                    // Unity's null check is true once this component has been destroyed.
                    if (this != null)
                    {
                        CleanupAfterDisconnect();
                    }
                });
            };

            ws.OnMessage += (bytes) =>
            {
                try
                {
                    // Records when the message arrived, not when the main thread gets to it.
                    t = stopwatch.Elapsed.TotalSeconds;
                    // As websocket client is not using MainThreadJobQueue,
                    // we enqueue all messages here so that they can be processed
                    // on the main thread and don't require additional locking.
                    RunInMainThread(() =>
                    {
                        ProcessIncoming(bytes, t);
                    });
                }
                catch (Exception e)
                {
                    Debug.LogError("Error processing incoming message: " + e);
                }
            };
            // Handlers are attached before connecting so no early event is missed.
            ws.Connect();
        }

        public override void Disconnect()
        {
            // Repeated calls or calls while neither connected nor connecting do nothing.
            if (closing || (!connected && !connecting)) return;
            closing = true;
            if (ws != null)
            {
                ws.Close();
                ws = null;
            }
        }

        public void OnApplicationPause(bool isPause)
        {
            if (isPause)
            {
                if (ws != null)
                {
                    ws.Close();
                    ws = null;
                }
                // Marked as closing during cleanup so CleanupAfterDisconnect doesn't schedule a
                // reconnect. Once reset, Update's recovery check reconnects after resume.
                closing = true;
                CleanupAfterDisconnect();
                closing = false;
            }
        }

        void OnDestroy() => Disconnect();
        void OnApplicationQuit()
        {
            applicationQuitting = true;
            Disconnect();
        }

        // send now and count the bytes for bandwidth limiting
        void SendBytesNow(byte[] messageBytes)
        {
            ws.Send(messageBytes);
            bytesSentThisSecond += messageBytes.Length;
            bytesSentThisPeriod += messageBytes.Length;
        }


        public void SendOutgoingMessages()
        {
            // Queued data stays queued until the socket is open and the room is ready.
            if (!connected || ws == null || ws.GetState() != WebSocketState.Open || closing) { return; }
            if (!_roomReady) { return; }

            // don't send all messages in one frame, but distribute them over multiple frames
            // to avoid overloading the server, and especially our own limited bandwidth.

            // send all queued messages until bandwidth limit is reached
            while(outgoingMessages.TryDequeue(out byte[] messageBytes))
            {
                SendBytesNow(messageBytes);
                // The check comes after sending, so at least one message always goes out, and a
                // period can overshoot its budget by up to one message.
                if(bytesSentThisPeriod > maxBytesPerPeriod)
                {
                    return;
                }
            }

            // only send properties if no other messages are waiting
            foreach(uint objId in new List<uint>(changes.Keys))
            {
                Dictionary<ushort, INetworkProperty> channels = changes[objId];

                // The object no longer exists, so its pending changes are discarded.
                if(!objects.ContainsKey(objId)) {
                    changes.Remove(objId);
                    continue;
                }

                // only send changes when out object is ready (setup)
                NetworkObject obj = objects[objId];
                // Changes are kept and retried on a later frame.
                if(!obj.IsReady()) {
                    continue;
                }

                changes.Remove(objId);

                foreach (ushort channel in channels.Keys)
                {
                    INetworkProperty val = channels[channel];
                    // only send changes if we own the object; every client sends its own aggregate contribution
                    if (val != null && (obj.IsOwnedByMe() || val.GetAggregateType() != AggregateType.NONE))
                    {
                        val.SendSetPropertyMessage(this,objId,channel);
                    }
                }

                // check bandwidth after finishing sending changes of one object, but not during a burst
                if(bytesSentThisPeriod > maxBytesPerPeriod)
                {
                    return;
                }
            }

        }

        public override void SendBytes(byte[] data)
        {
            // enqueue message which will be processed during next SendOutgoingMessages call
            outgoingMessages.Enqueue(data);
        }

        public void RunInMainThread(Action action)
        {
            MainThreadActionQueue.Instance.EnqueueAction(action);
        }

        protected override void ClearMessagesAboutObject(uint id)
        {
            changes.Remove(id);
        }


        protected override void Update()
        {
            base.Update();

            // send updated properties to network
            if (ws != null && connected && !closing)
            {
                UpdateNetworkProperties();
                SendTransformUpdates();
                SendOutgoingMessages();
            }

            // recover from bad state
            // e.g. if the initial connection attempt fails
            if (!connected && !closing && !connecting && !cleaning && gameObject.activeSelf)
            {
                if(debug) Debug.Log("Not connected, trying again...");
                StartCoroutine(ReconnectSoon());
            }
        }

        // dont just wait for a disconnect to be detected
        // e.g. on an unexisting DNS
        void StartConnectionTimeoutCheck(WebSocket ws)
        {
            // Only the latest socket has a running timeout check.
            if (connectionTimeoutCoroutine != null) StopCoroutine(connectionTimeoutCoroutine);
            StartCoroutine(connectionTimeoutCoroutine = ConnectionTimeoutCheck(ws));
        }

        IEnumerator connectionTimeoutCoroutine;
        IEnumerator ConnectionTimeoutCheck(WebSocket ws)
        {
            yield return new WaitForSeconds(10);
            // was it still connecting after some time?
            if (ws != null)
            {
                if (ws.GetState() == WebSocketState.Connecting)
                {
                    if (debug) Debug.LogWarning("Connection timed out");
                    // If OnClose does fire, it can schedule its own reconnect, and TryConnect's
                    // guards then skip any duplicate.
                    ws.Close(); // close it so that it doesnt keep trying to connect
                    // set connecting = false so that it automatically tries to connect again
                    connecting = false;
                    if(!closing && gameObject.activeSelf) TryConnect();
                }
            }
        }

        public override void HandlePingTimeout()
        {
            if (closing) return;

            Debug.LogError("Websocket Ping Timeout, reconnecting");

            ws?.Close();

            // If the close hasn't been reported yet, connected is still true and TryConnect only
            // warns. The reconnect then comes from the OnClose cleanup.
            if (!closing && this.gameObject.activeSelf) TryConnect();
        }

        protected override void CleanupAfterDisconnect()
        {
            // Blocks TryConnect while the base class clears state.
            cleaning = true;
            outgoingMessages.Clear();

            base.CleanupAfterDisconnect();

            cleaning = false;

            // An intentional close or an inactive object gets no reconnect.
            if (!closing && gameObject.activeSelf) StartCoroutine(ReconnectSoon());
        }

        // reset the per-period byte counter used for bandwidth limiting
        IEnumerator ResetBytesCounterRoutine()
        {
            while (true)
            {
                yield return new WaitForSeconds(throttlePeriod);
                // The budget refills every throttle period whether or not anything was sent.
                bytesSentThisPeriod = 0;
            }
        }

        // ------------------------
        // print rate/stats on screen, if enabled

        int bitrate = 0; // in bits/s

        public float GetCurrentDataRate()
        {
            // For example, 524288 bits/s reads as 0.5.
            return bitrate / 1.0485760e6f;
        }

        void OnGUI()
        {
            if(printStatistics)
            {
                GUI.Label(new Rect(10, 10, 300, 40),
                    $"Bitrate: {Math.Round(bitrate / 1.0485760e6f, 2)} Mbit/s,\n" +
                    $"Ping: {Math.Round(this.lastPingTime*1000,1 )} ms");
            }
        }

        IEnumerator ResetAndPrintStatisticsRoutine()
        {
            while (true)
            {
                yield return new WaitForSeconds(1);
                bitrate = bytesSentThisSecond*8;
                bytesSentThisSecond = 0;
            }
        }
    }
}
