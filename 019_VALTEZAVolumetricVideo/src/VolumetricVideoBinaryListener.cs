/*
 * Receives binary volumetric video messages on background threads, over a WebSocket client, a
 * NetMQ subscriber socket or both, and passes them to a delegate when the owner calls Update. The
 * listener threads and Update share a concurrent queue. A receiver adds a message only when the
 * queue is empty, and Update delivers only the last message it drains, so delivery favours the
 * newest frame and drops the rest. The owner constructs the listener, calls Start to launch the
 * chosen threads, calls Update regularly and calls Stop to end the loops and join the threads.
 * SendViewingFeedback packs view-projection matrices and resolutions into one binary message and
 * sends it back over the WebSocket.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using WebSocketSharp;
using UnityEngine;
using NetMQ;
using AsyncIO;
using NetMQ.Sockets;
using WebSocketSharp.Net;

namespace VALTEZA.VolumetricVideo
{
    public class VolumetricVideoBinaryListener
    {
        /// <summary>
        /// A thread field stays null when its receiver is disabled; the did_enable flags guard each
        /// use of it.
        /// </summary>
        private readonly Thread _websocketListenerWorker, _zmqSocketListenerWorker;
        private readonly ConcurrentQueue<byte[]> _messageQueue = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Stop sets this flag, and both listener loops check it on every pass.
        /// </summary>
        private bool _listenerCancelled;

        public delegate void MessageDelegate(byte[] binary_message);
        private readonly MessageDelegate _messageDelegate;

        // parameters used to easily connect to local server instance of ls/rt-2
        public bool _debug_using_localhost;
        private bool enable_verbose_network_debugging;

        WebSocket websocket;
        bool did_enable_websocket;
        bool did_enable_zmq_socket;

        public bool ignore_incoming_messages;

        // member variable of interest needed for submitting feedback to server
        private byte[] feedback_byte_array_to_send = new byte[1048576];
        /// <summary>
        /// These scratch buffers are reused on every SendViewingFeedback call, so packing allocates
        /// nothing but the final slice that is sent.
        /// </summary>
        private float[] matrix_memory_preallocated = new float[16];
        private Int32[] resolution_memory_preallocated = new Int32[2];
        /// <summary>
        /// 64 bytes is 16 floats of 4 bytes, and 8 bytes is two Int32 values of 4 bytes.
        /// </summary>
        private Int32 binary_size_of_4x4_float_matrix = 64;
        private Int32 binary_size_of_2_component_int32_vector = 8;

        byte[] m_messageBytes;

        /// <summary>
        /// Only creates the threads for the enabled receivers; nothing connects or binds until
        /// Start.
        /// </summary>
        public VolumetricVideoBinaryListener(MessageDelegate messageDelegate, bool enable_websocket_receiver , string websocket_endpoint, bool enable_zmq_receiver, string zmq_server_endpoint, bool verbose_network_debugging_enabled)
        {
            _messageDelegate = messageDelegate;
            if( enable_websocket_receiver)
            {
                did_enable_websocket = true;
                _websocketListenerWorker = new Thread(() => WebSocketListenerWork(websocket_endpoint));
                
            }
            if( enable_zmq_receiver)
            {
                did_enable_zmq_socket = true;
                _zmqSocketListenerWorker = new Thread(() => ZMQSocketListenerWork(zmq_server_endpoint));
            }

            this.enable_verbose_network_debugging = verbose_network_debugging_enabled;
        }

        private void ZMQSocketListenerWork(string geometry_server_socket_string)
        {
            ForceDotNet.Force();
            using (var subSocket = new SubscriberSocket())
            {
                subSocket.Options.ReceiveHighWatermark = 1;
                subSocket.Options.TcpKeepalive = true;
                subSocket.Bind("tcp://" + geometry_server_socket_string);
                subSocket.Subscribe("");
                while (!_listenerCancelled)
                {
                    byte[] messageBytes;
                    // TryReceiveFrameBytes returns at once when nothing is waiting, so the loop
                    // polls without sleeping and sees the cancel flag quickly.
                    if (subSocket.TryReceiveFrameBytes(out messageBytes))
                    {
                        // Enqueues only into an empty queue, so frames that arrive while one is
                        // still waiting are dropped.
                        if(!this.ignore_incoming_messages && (_messageQueue.Count == 0))
                        {
                            _messageQueue.Enqueue(messageBytes);
                        }
                      
                    }
                }
                subSocket.Close();
            }
            // Runs after the socket is closed; it tears down NetMQ's shared state and undoes the
            // AsyncIO setting made at the start.
            NetMQ.NetMQConfig.Cleanup(true);
            ForceDotNet.Unforce();
        }

        private void WebSocketListenerWork(string websocket_endpoint)
        {
            ForceDotNet.Force();

            if(this.enable_verbose_network_debugging)
            {
                Debug.Log("Trying to connect to: " + websocket_endpoint);
            }
          

            websocket = new WebSocket(websocket_endpoint);
            websocket.EmitOnPing = false;

            websocket.OnOpen += (sender, e) =>
            {
            };

            websocket.OnClose += (sender, e) =>
            {
                if(this.enable_verbose_network_debugging)
                {
                    Debug.Log("Websocket connection is dead. Trying to reconnect..");
                }
            };

            // Runs on the WebSocket library's thread and applies the same rule as the ZMQ loop:
            // enqueue only into an empty queue.
            websocket.OnMessage += (sender, e) =>
            {
                if(!this.ignore_incoming_messages && (_messageQueue.Count == 0))
                {
                    _messageQueue.Enqueue(e.RawData);
                }
              
            };

            bool did_try_connect = false;
            // Connect blocks while it tries to open. The loop sleeps 1000 ms until the socket is
            // first seen open and 2000 ms after that, because did_try_connect never resets. Stop
            // can therefore wait about one sleep plus one connect attempt.
            while (!_listenerCancelled)
            {
                if (websocket.ReadyState != WebSocketState.Open)
                {
                    websocket.Connect();
                }
                else {
                    did_try_connect = true;
                }

                if(did_try_connect)
                {
                    Thread.Sleep(2000);
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
            websocket.Close();
            ForceDotNet.Unforce();
        }

        /// <summary>
        /// Layout: the Int32 count n, then n matrices of 64 bytes, then n resolutions of 8 bytes, 4
        /// + 72n bytes in all; n = 2 gives 148. The 1048576-byte buffer fits n up to 14563. Both
        /// arrays must hold at least n entries.
        /// </summary>
        public void SendViewingFeedback(ref Int32[] num_pieces_of_feedback, ref Matrix4x4[] feedback_view_projection_matrices_to_submit, ref Vector2Int[] feedback_resolutions_to_submit)
        {
            Int32 current_offset = 0;

            Buffer.BlockCopy(num_pieces_of_feedback, 0, feedback_byte_array_to_send, current_offset, 4);
            current_offset += 4;

            for (int matrix_array_index = 0; matrix_array_index < num_pieces_of_feedback[0]; matrix_array_index++)
            {
                // first follow convention of sender_feedback_only.cpp which collected 16x float based projection matrices
                for (int i = 0; i < 16; i++)
                {
                    // Unity's Matrix4x4 single-index accessor walks the elements in column-major
                    // order.
                    matrix_memory_preallocated[i] = feedback_view_projection_matrices_to_submit[matrix_array_index][i];
                }

                Buffer.BlockCopy(matrix_memory_preallocated, 0, feedback_byte_array_to_send, current_offset, binary_size_of_4x4_float_matrix);
                current_offset += binary_size_of_4x4_float_matrix;
            }

            // fitting to above, we collect one target resolution per matrix
            for (int resolution_array_index = 0; resolution_array_index < num_pieces_of_feedback[0]; resolution_array_index++)
            {
                for (int i = 0; i < 2; i++)
                {
                    resolution_memory_preallocated[i] = feedback_resolutions_to_submit[resolution_array_index][i];
                }

                Buffer.BlockCopy(resolution_memory_preallocated, 0, feedback_byte_array_to_send, current_offset, binary_size_of_2_component_int32_vector);
                current_offset += binary_size_of_2_component_int32_vector;
            }

            // Sends only when the WebSocket receiver was enabled and the socket is open; otherwise
            // the packed data is discarded without any error.
            if (this.did_enable_websocket && (websocket != null) && (websocket.ReadyState == WebSocketState.Open))
            {
                if(this.enable_verbose_network_debugging){
                  Debug.Log("Going to send: " + current_offset);
                }
                // SubArray copies the first current_offset bytes, so only the packed part of the 1
                // MiB buffer goes out.
                websocket.Send(feedback_byte_array_to_send.SubArray(0, current_offset));
            }
        }


        public void Update()
        {
            // Drains the whole queue but calls the delegate only when a dequeue leaves the queue
            // empty. The delegate runs on the thread that calls Update, not on a listener thread.
            while (_messageQueue.TryDequeue(out m_messageBytes))
            {
                if (_messageQueue.IsEmpty)
                    _messageDelegate(m_messageBytes);
            }
        }

        /// <summary>
        /// Skips the queue and delivers the given bytes at once on the caller's thread.
        /// </summary>
        public void Update(byte[] messageBytes)
        {
            _messageDelegate(messageBytes);
        }

        public void Start()
        {
            // A .NET Thread cannot be started twice, so Start works once per instance.
            _listenerCancelled = false;
            if (did_enable_websocket)
            {
                _websocketListenerWorker.Start();
            }

            if (did_enable_zmq_socket)
            {
                _zmqSocketListenerWorker.Start();
            }
        }

        public void Stop()
        {
            // Each Join returns once that loop sees the flag and leaves, which for the WebSocket
            // thread can take a full sleep period.
            _listenerCancelled = true;

            if (did_enable_websocket)
            {
                _websocketListenerWorker.Join();
            }
            
            if (did_enable_zmq_socket)
            {
                _zmqSocketListenerWorker.Join();
            }

            if(this.enable_verbose_network_debugging)
            {
                Debug.Log("Done joining thread");
            }    
        }
    }
}
