/*
 * Runs a WebSocket server on a free loopback port that forwards each pushed frame to every client
 * connected so far. The test puts a fibre wire visualization into the active scene description
 * pointing at that server and waits for the connection. It then sends a binary frame of id, point
 * count and raw int16 coordinates, and checks the scaled points in the wire's line renderer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Branoza;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.Tests.UI;
using UnityEngine;
using WebSocketSharp.Server;
using Xunit;

namespace IxsaRa.Tests.AppFeatures
{
    /// <summary>A loopback sensor: sends each connecting client the frames queued for it.</summary>
    public sealed class LoopbackSensor : IDisposable
    {
        /// <summary>
        /// Each client session adds itself to the shared list when it opens; Push sends one binary
        /// or text frame to that client.
        /// </summary>
        public sealed class Feed : WebSocketBehavior
        {
            /// <summary>
            /// One static list is shared by every session and every sensor and is guarded by
            /// locking on the list itself; entries are only removed by Dispose.
            /// </summary>
            internal static readonly List<Feed> open = new List<Feed>();
            protected override void OnOpen() { lock (open) open.Add(this); }
            public void Push(byte[] frame) => Send(frame);
            public void Push(string frame) => Send(frame);
        }

        readonly WebSocketServer server;
        public readonly string Url;

        public LoopbackSensor()
        {
            // Binding a listener to port 0 makes the OS choose a free port, which is read and
            // released before the WebSocket server takes it; Start returns true only so the call
            // fits inside this expression.
            int port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0) is var l && Start(l) ? ((System.Net.IPEndPoint)l.LocalEndpoint).Port : 0;
            l.Stop();
            server = new WebSocketServer(System.Net.IPAddress.Loopback, port, false);
            server.AddWebSocketService<Feed>("/sensor");
            server.Start();
            Url = "ws://127.0.0.1:" + port + "/sensor";
        }

        static bool Start(System.Net.Sockets.TcpListener l) { l.Start(); return true; }

        /// <summary>
        /// True as soon as any client has opened a session.
        /// </summary>
        public bool Connected { get { lock (Feed.open) return Feed.open.Count > 0; } }
        public void Send(byte[] frame) { lock (Feed.open) foreach (var f in Feed.open) f.Push(frame); }
        public void Send(string frame) { lock (Feed.open) foreach (var f in Feed.open) f.Push(frame); }

        public void Dispose()
        {
            // The static list is emptied so a later sensor does not push to sessions of this
            // server.
            lock (Feed.open) Feed.open.Clear();
            server.Stop();
        }
    }

    [Collection("Engine")]
    public class SensorFeedTests : UiScene
    {
        static AppStartHost InHallScene()
        {
            var host = new AppStartHost();
            host.EnterHall();
            return host;
        }

        /// <summary>
        /// Frame layout: ushort id, ushort point count (xyz.Length / 3), then each coordinate as a
        /// short; BinaryWriter writes them little-endian.
        /// </summary>
        static byte[] Frame(ushort id, params short[] xyz)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(id);
            w.Write((ushort)(xyz.Length / 3));
            foreach (short v in xyz) w.Write(v);
            return m.ToArray();
        }

        [Fact]
        public void FbgsWireOfTheSceneDrawsTheFibreShapeFromBinaryFrames()
        {
            using var host = InHallScene();
            using var sensor = new LoopbackSensor();
            var description = host.Scene.SceneManager.GetActiveSceneDescription();
            description.visualizationObjectSettings.visualizationObjects = new List<VisualizationObjectDescription>
            {
                new VisualizationObjectDescription { visualizationType = "FBGSWire", name = "Fibre", url = sensor.Url, divisor = 0.001f, pos = new Vector3(1, 0, 0), handleScale = 0.1f },
            };
            // Init runs after the description is edited, so it builds the wire from the new entry.
            VisualizationObjectManager.instance.Init();
            Assert.True(host.Until(() => sensor.Connected));
            var wire = VisualizationObjectManager.instance.GetComponentInChildren<FBGSVisualization>();
            Assert.Equal("Fibre", wire.name);
            Assert.NotNull(wire.transform.parent.GetComponent<DragHandle>()); // the sphere handle moves the wire

            // Trace with divisor 0.001: (1000, -500, 250) becomes (1, -0.5, 0.25) and (2000, 0,
            // 32767) becomes (2, 0, 32.767).
            sensor.Send(Frame(7, 1000, -500, 250, 2000, 0, 32767));
            var line = wire.GetComponent<LineRenderer>();
            Assert.True(host.Until(() => line.positionCount == 2));
            BeltariaTests.Near(new Vector3(1, -0.5f, 0.25f), line.GetPosition(0));
            BeltariaTests.Near(new Vector3(2, 0, 32.767f), line.GetPosition(1));
            // Reading a ushort from a single byte throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new SimpleNetworkReader(new byte[] { 1 }).ReadUInt16LE()); // a cut frame
        }
    }
}
