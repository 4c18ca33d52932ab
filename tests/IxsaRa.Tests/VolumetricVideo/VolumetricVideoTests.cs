/*
 * Drives a VolumetricVideoUpdater on a hand-built avatar through the Player step loop and checks
 * the outcome through RenderLog's recorded draws and compute dispatches. Live mesh frames arrive
 * from a loopback WebSocket server that also collects the avatar's feedback messages, and live
 * TSDF frames from a ZeroMQ publisher. Recorded frames are written under Resources.Root and played
 * back by audio time. Every test starts and ends with Player.Reset, and Dispose deletes the
 * recording folder, so no test sees another's objects or files.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using NetMQ;
using NetMQ.Sockets;
using UnityEngine;
using UnityEngine.StandIn;
using VALTEZA.VolumetricVideo;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace IxsaRa.Tests.VolumetricVideo
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, which the shared engine state and
    /// RenderLog need.
    /// </summary>
    [Collection("Engine")]
    public class VolumetricVideoTests : IDisposable
    {
        /// <summary>
        /// Two triangles over four vertices, which form a unit quad in the z = 0 plane with one UV
        /// pair per vertex.
        /// </summary>
        static readonly uint[] Indices = { 0, 1, 2, 2, 1, 3 };
        static readonly float[] Positions = { 0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0 };
        static readonly float[] Uvs = { 0, 0, 1, 0, 0, 1, 1, 1 };

        /// <summary>
        /// The relative paths that WriteRecording puts into the JSON begin with this folder's name.
        /// </summary>
        static readonly string RecordingDir = Path.Combine(Resources.Root, "RecordedVideo");

        public VolumetricVideoTests() { Player.Reset(); }

        public void Dispose()
        {
            Player.Reset();
            // Recursive delete, because the playback tests leave both a stream file and a JSON
            // file here.
            if (Directory.Exists(RecordingDir)) Directory.Delete(RecordingDir, true);
        }

        /// <summary>The avatar as its prefab holds it: a placeholder box renderer child and the pose objects.</summary>
        static VolumetricVideoUpdater CreateAvatar(out GameObject leftHand, out MeshRenderer placeholder)
        {
            var root = new GameObject("VolumetricAvatar");
            var box = new GameObject("PlaceholderBox");
            box.transform.SetParent(root.transform, false);
            placeholder = box.AddComponent<MeshRenderer>();
            leftHand = new GameObject("LeftHand");
            leftHand.transform.SetParent(root.transform, false);
            // The updater is added after both children exist, and its leftHandGameObject is set by
            // hand.
            var updater = root.AddComponent<VolumetricVideoUpdater>();
            updater.leftHandGameObject = leftHand;
            updater.enable_playback_mode = false;
            return updater;
        }

        /// <summary>
        /// Returns the first draw that used an index buffer, or null if there is none. The
        /// placeholder box draws without one, so only a decoded mesh can match.
        /// </summary>
        static RenderLog.Draw? IndexedDraw() => RenderLog.draws.Where(d => d.indexBuffer != null).Select(d => (RenderLog.Draw?)d).FirstOrDefault();

        /// <summary>
        /// Each session gets its own behaviour instance, so the queue is handed in from outside and
        /// all sessions share the test's one queue.
        /// </summary>
        class FeedbackService : WebSocketBehavior
        {
            public ConcurrentQueue<byte[]> received;
            protected override void OnMessage(MessageEventArgs e) { received.Enqueue(e.RawData); }
        }

        [Fact]
        public void LiveMeshFrameOverWebSocketIsDecodedDrawnAndAnsweredWithFeedback()
        {
            var feedback = new ConcurrentQueue<byte[]>();
            int port = VolumetricFrames.FreePort();
            var server = new WebSocketServer(IPAddress.Loopback, port);
            // The initializer runs for every new session and points it at the test's queue.
            server.AddWebSocketService<FeedbackService>("/vv", s => s.received = feedback);
            server.Start();
            try
            {
                new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0, 1, -3);
                var updater = CreateAvatar(out var leftHand, out var placeholder);
                updater.volumetric_video_geometry_websocket_server = "ws://127.0.0.1:" + port + "/vv";

                Player.Step(0.02f);
                // 36 indices is a box of 12 triangles, drawn before any frame has arrived.
                Assert.Contains(RenderLog.draws, d => d.count == 36 && d.indexBuffer == null); // placeholder box
                Assert.True(placeholder.enabled);

                // The last argument is the pose that the left hand moves toward.
                byte[] frame = VolumetricFrames.Mesh(Indices, Positions, Uvs, new Vector3(0.4f, 1.2f, 0.2f));
                // WebSocketSharp 1.0.1 hands a message that arrives while the socket is still opening to
                // delegate BeginInvoke, which .NET does not support; so frames go out once the client is open.
                Assert.True(Player.StepUntil(() => server.WebSocketServices["/vv"].Sessions.Count > 0, 0.02f, 400, 10));
                // Gives the client a short extra pause after the server sees the session, before
                // any frame is sent.
                System.Threading.Thread.Sleep(300);
                // The frame is broadcast again on every step until an indexed draw shows up, so a
                // frame that is sent too early and lost does not fail the test.
                Assert.True(Player.StepUntil(() =>
                {
                    server.WebSocketServices["/vv"].Sessions.Broadcast(frame);
                    return IndexedDraw() != null;
                }, 0.02f, 400, 10));

                var draw = IndexedDraw().Value;
                Assert.Equal(Indices.Length, draw.count);
                int[] uploaded = new int[Indices.Length];
                // Reads the uploaded index buffer back as int and compares it with the uint source
                // indices cast to int.
                draw.indexBuffer.GetData(uploaded);
                Assert.Equal(Indices.Select(i => (int)i), uploaded);
                // Once a mesh is drawn, the placeholder box is hidden.
                Assert.False(placeholder.enabled);
                Assert.Equal(0.2f, leftHand.transform.localPosition.x, 4); // halfway to the pose (lerp 0.5)

                Assert.True(Player.StepUntil(() => !feedback.IsEmpty, 0.02f, 300, 10));
                feedback.TryDequeue(out byte[] message);
                // The expected feedback layout is a 4-byte int equal to 1, then 64 bytes, then two
                // ints equal to 1920 and 1080 at offsets 68 and 72, which is 76 bytes in all.
                Assert.Equal(4 + 64 + 8, message.Length);
                Assert.Equal(1, BitConverter.ToInt32(message, 0));
                Assert.Equal(1920, BitConverter.ToInt32(message, 4 + 64));
                Assert.Equal(1080, BitConverter.ToInt32(message, 4 + 68));
            }
            finally
            {
                // Resets the engine before stopping the server, so the updater's socket is gone
                // first.
                Player.Reset();
                server.Stop();
            }
        }

        [Fact]
        public void LiveTsdfFrameOverZmqUploadsBricksAndCalibration()
        {
            int port = VolumetricFrames.FreePort();
            var updater = CreateAvatar(out _, out _);
            // WebSocket input is turned off and ZeroMQ input turned on, and the address is given
            // without a scheme.
            updater.enable_websocket_receiver = false;
            updater.enable_zmq_receiver = true;
            updater.volumetric_video_geometry_zmq_server_socket_string = "127.0.0.1:" + port;

            uint[] bricks = { 5, 17, 300 };
            // 64 voxel bytes per brick, so three bricks give 192 bytes with values 0 to 191.
            byte[] voxels = Enumerable.Range(0, 3 * 64).Select(i => (byte)i).ToArray();
            float[] calibration = new float[20];
            // Only the first 16 of the 20 calibration floats are set, to 1 through 16.
            for (int i = 0; i < 16; i++) calibration[i] = i + 1;
            byte[] frame = VolumetricFrames.Tsdf(bricks, voxels, calibration, 1);

            using (var publisher = new PublisherSocket())
            {
                publisher.Connect("tcp://127.0.0.1:" + port);
                bool Extracted() => RenderLog.dispatches.Any(d => d.shader.name == "TSDFExtraction");
                // A subscriber drops publisher messages that are sent before its connection is set
                // up, so the frame is sent again on every step until extraction runs.
                Assert.True(Player.StepUntil(() => { publisher.SendFrame(frame); return Extracted(); }, 0.02f, 400, 10));
            }

            var extract = RenderLog.dispatches.First(d => d.shader.name == "TSDFExtraction");
            // The extraction dispatch's x count equals the number of bricks.
            Assert.Equal(bricks.Length, extract.x);
            uint[] uploaded = new uint[3];
            ((ComputeBuffer)extract.bindings["0/OccupiedBrickIndicesBuffer"]).GetData(uploaded);
            Assert.Equal(bricks, uploaded);
            var camMatrices = (Matrix4x4[])extract.bindings["WorldToColorCamMatrices"];
            // The first matrix holds the first 16 calibration floats in order, so its elements 0
            // and 15 read back 1 and 16.
            Assert.Equal(1f, camMatrices[0][0]);
            Assert.Equal(16f, camMatrices[0][15]);
            Assert.Contains(RenderLog.dispatches, d => d.shader.name == "UpdateOccupiedTSDFVolumeBlocks" && d.x == bricks.Length);
        }

        /// <summary>
        /// Writes the frame stream and a JSON description with 10 fps playback, and returns the
        /// JSON path relative to the resource root.
        /// </summary>
        static string WriteRecording(string name, byte[] recording)
        {
            string dir = RecordingDir;
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name + "_stream.bytes"), recording);
            File.WriteAllText(Path.Combine(dir, name + ".json"),
                "{\"video_player_component_description\":{\"stream_file_resource_path\":\"RecordedVideo/" + name + "_stream\",\"playback_framerate\":10.0,\"offset_in_seconds\":0.0}," +
                "\"audio_player_component_description\":{\"stream_file_resource_path\":\"RecordedVideo/" + name + "_audio\",\"offset_in_seconds\":0.0}}");
            return "RecordedVideo/" + name + ".json";
        }

        static VolumetricVideoUpdater CreatePlayback(string jsonPath, out AudioSource audio, out MeshRenderer placeholder)
        {
            var updater = CreateAvatar(out _, out placeholder);
            // The AudioSource sits on the placeholder object, and its time selects the frame to
            // play.
            audio = placeholder.gameObject.AddComponent<AudioSource>();
            updater.enable_websocket_receiver = false;
            updater.send_viewing_feedback = false;
            updater.enable_playback_mode = true;
            updater.video_resource_json_file_path = jsonPath;
            return updater;
        }

        [Fact]
        public void RecordedPlaybackPlaysTheFrameAtTheAudioTime()
        {
            byte[] first = VolumetricFrames.Mesh(Indices, Positions, Uvs, Vector3.zero);
            byte[] second = VolumetricFrames.Mesh(new uint[] { 0, 1, 2 }, Positions, Uvs, Vector3.zero);
            CreatePlayback(WriteRecording("two_frames", VolumetricFrames.Recording(first, second)), out var audio, out _);

            // The first step starts the audio, and the second step draws frame 0, the six-index
            // quad.
            Player.Step(0.02f);
            Assert.True(audio.isPlaying);
            Player.Step(0.02f);
            Assert.Equal(Indices.Length, IndexedDraw().Value.count);

            audio.time = 0.15f; // 10 fps: frame 1
            Player.Step(0.02f);
            // The second frame has only its first triangle, so the draw has 3 indices.
            Assert.Equal(3, IndexedDraw().Value.count);
        }

        [Fact]
        public void TooShortAndTruncatedFramesAreDroppedAndThePlaceholderStays()
        {
            byte[] good = VolumetricFrames.Mesh(Indices, Positions, Uvs, Vector3.zero);
            byte[] truncated = good.Take(40).ToArray();
            // There are three frames: 4 zero bytes, the first 40 bytes of a good frame, and the
            // good frame. At 10 fps, times 0.15 and 0.25 select the second and third of them.
            CreatePlayback(WriteRecording("broken", VolumetricFrames.Recording(new byte[4], truncated, good)), out var audio, out var placeholder);
            int exceptions = 0;
            // Counts exception log entries, which is how a dropped frame shows up.
            Application.LogCallback onLog = (text, stack, type) => { if (type == LogType.Exception) exceptions++; };
            Application.logMessageReceived += onLog;
            try
            {
                Player.Step(0.02f);
                Player.Step(0.02f);
                Assert.Equal(0, exceptions); // shorter than 8 bytes: ignored
                audio.time = 0.15f;
                Player.Step(0.02f);
                Assert.True(exceptions > 0);  // header cut off: the frame is dropped
                // No frame has been decoded, so no indexed draw exists and the placeholder is
                // still shown.
                Assert.Null(IndexedDraw());
                Assert.True(placeholder.enabled);

                audio.time = 0.25f;
                // Two steps, the same as the first frame needed in the previous test before it was
                // drawn.
                Player.Step(0.02f);
                Player.Step(0.02f);
                Assert.Equal(Indices.Length, IndexedDraw().Value.count);
                Assert.False(placeholder.enabled);
            }
            finally { Application.logMessageReceived -= onLog; }
        }
    }
}
