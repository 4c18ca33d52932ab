/*
 * Keeps one WebSocket per component open to serverAddress, retrying after unplanned closes and
 * timed-out attempts. Socket callbacks only set flags and enqueue received bytes; Update starts
 * delayed reconnects and drains the queue into OnMessage subscribers. Connect clears closing and
 * Disconnect sets it, and that flag stops every automatic reconnect path. connected and connecting
 * together keep a second socket from being created while one is pending or open.
 */
using UnityEngine;
using System;
using HybridWebSocket;
using System.Collections;
using System.Collections.Concurrent;

namespace IxsaRa.Database
{
	public delegate void WebSocketMessageHandler(byte[] data);

    public class WebSocketConnection : MonoBehaviour
	{
        
        public string serverAddress;

        public bool debug = false;

        public bool connected = false;
        protected bool connecting = false;
        protected bool closing = false;
        /// <summary>
        /// Set by OnClose and consumed by Update, which turns each request into one delayed
        /// reconnect.
        /// </summary>
        protected bool pleaseReconnectSoon = false;

        public event WebSocketMessageHandler OnMessage;

        /// <summary>
        /// ConcurrentQueue stays correct even if socket callbacks run on a thread other than the
        /// one running Update.
        /// </summary>
        private ConcurrentQueue<byte[]> incomingMessages = new ConcurrentQueue<byte[]>();



        private WebSocket ws;
        private IEnumerator connectionTimeoutCoroutine;

        // server address without query, so that access tokens do not end up in the log
        private string LogAddress => serverAddress?.Split('?')[0];

        /// <summary>
        /// Waits three seconds before retrying; TryConnect ignores the call if a connection was
        /// started in the meantime.
        /// </summary>
        private IEnumerator ReconnectSoon() 
        {
            yield return new WaitForSeconds(3);
            TryConnect();
		}

        public void Connect()
        {
            // Clearing closing re-enables automatic reconnects after an earlier Disconnect.
            closing = false;
            TryConnect();
		}

        private void TryConnect()
		{
            if (connected || connecting)
                return;
            // Set before the socket exists, so calls made during setup return early.
            connecting = true;
            
            if (debug) Debug.Log("Connecting...");

            ws = WebSocketFactory.CreateInstance(this.serverAddress);
            // Restarting the check stops the check of any earlier attempt, so only the newest
            // socket is timed.
            StartConnectionTimeoutCheck(ws);

            ws.OnOpen += () =>
            {
                if (debug) Debug.Log("WebSocket Open (" + LogAddress + ")");
                connected = true;
                connecting = false;
            };

            ws.OnError += (e) =>
            {
                Debug.LogWarning("WebSocket Error: " + e + " (" + LogAddress + ")");
                // Only connecting is cleared here; any reconnect is left to OnClose or the timeout
                // check.
                connecting = false;
            };

            ws.OnClose += (e) =>
            {
				try
				{
                    connected = false;
                    connecting = false;
                    if (debug) Debug.Log("WebSocket Close (" + LogAddress + ")");
                    // Any close asks for a reconnect unless closing is set, which Disconnect does.
                    if (!closing) 
                        pleaseReconnectSoon = true;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("WebSocket Close Error: " + ex + " (" + LogAddress + ")");
                }
            };

            ws.OnMessage += (byte[] bytes) =>
            {
                incomingMessages.Enqueue(bytes);
            };

            ws.Connect();
        }

        public void Disconnect()
        {
            // closing is set even when nothing is open or pending, so a later close event or
            // timeout cannot start a reconnect.
            bool wasConnecting = connecting;
            connecting = false;
            closing = true;
            if (!connected && !wasConnecting)
                return;
            if (ws != null)
            {
                // The old socket's OnClose can still run after ws is cleared, but with closing set
                // it requests no reconnect.
                ws.Close(WebSocketCloseCode.Normal);
                ws = null;
            }
        }


        private void StartConnectionTimeoutCheck(WebSocket ws)
		{
            if (connectionTimeoutCoroutine != null)
                StopCoroutine(connectionTimeoutCoroutine);
            StartCoroutine(connectionTimeoutCoroutine = ConnectionTimeoutCheck(ws));
        }

        private IEnumerator ConnectionTimeoutCheck(WebSocket ws)
		{
            yield return new WaitForSeconds(5);

            // If the attempt is still Connecting after five seconds, it is closed, and a retry
            // follows unless Disconnect set closing or the object is inactive.
            if (ws != null && ws.GetState() == WebSocketState.Connecting)
            {
                if (debug) Debug.LogWarning("Connection timed out");

                ws.Close(WebSocketCloseCode.Normal);

                if (!closing && this.gameObject.activeSelf)
                    TryConnect();
            }
        }


        void Update()
        {
            // Reconnect coroutines start here rather than inside OnClose, and only while the
            // object is active and not closing.
            if (pleaseReconnectSoon && this.gameObject.activeSelf && !closing)
            {
                pleaseReconnectSoon = false;
                StartCoroutine(ReconnectSoon());
            }

            // Each frame drains every queued message, delivering them to OnMessage in arrival
            // order on Unity's main thread.
            while (true)
            {
                byte[] bytes;
                bool success = incomingMessages.TryDequeue(out bytes);
                if (!success)
                    break;
                OnMessage?.Invoke(bytes);
            }
        }


	}
}
