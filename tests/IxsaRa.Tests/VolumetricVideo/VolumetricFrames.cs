using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using K4os.Compression.LZ4;
using UnityEngine;

namespace IxsaRa.Tests.VolumetricVideo
{
    /// <summary>Builds volumetric video frames in the layout VolumetricVideoUpdater parses (ProtocolHeaders).</summary>
    static class VolumetricFrames
    {
        public static byte[] Lz4(byte[] data)
        {
            byte[] target = new byte[LZ4Codec.MaximumOutputSize(data.Length)];
            int n = LZ4Codec.Encode(data, 0, data.Length, target, 0, target.Length);
            Array.Resize(ref target, n);
            return target;
        }

        static byte[] Bytes(Array a)
        {
            byte[] b = new byte[Buffer.ByteLength(a)];
            Buffer.BlockCopy(a, 0, b, 0, b.Length);
            return b;
        }

        static void General(BinaryWriter w, int mode, int calibration, int geometry, int pose)
        {
            foreach (int v in new[] { mode, calibration, geometry, 0, pose }) w.Write(v);
            for (int i = 0; i < 16; i++) w.Write(i % 5 == 0 ? 1.0f : 0.0f);
        }

        /// <summary>Mode 1 (indexed mesh): delta-coded LZ4 indices, LZ4 positions, plain uvs, and a pose
        /// whose left hand is at leftHand.</summary>
        public static byte[] Mesh(uint[] indices, float[] positions, float[] uvs, Vector3 leftHand)
        {
            uint[] deltas = new uint[indices.Length];
            for (int i = 0; i < indices.Length; i++) deltas[i] = unchecked(indices[i] - (i > 0 ? indices[i - 1] : 0u));
            byte[] idx = Lz4(Bytes(deltas));
            byte[] pos = Lz4(Bytes(positions));
            byte[] uv = Bytes(uvs);
            byte[] pose = new byte[812];
            Buffer.BlockCopy(new[] { leftHand.x, leftHand.y, leftHand.z }, 0, pose, 256, 12);

            int offset = 84 + 52 + 16;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            General(w, 1, 0, 2, 1);
            int vertices = positions.Length / 3;
            foreach (int v in new[] { vertices, indices.Length, 2, offset, idx.Length }) w.Write(v);
            offset += idx.Length;
            foreach (int v in new[] { 1, 0, offset, pos.Length }) w.Write(v);
            offset += pos.Length;
            foreach (int v in new[] { 0, 0, offset, uv.Length }) w.Write(v);
            offset += uv.Length;
            foreach (int v in new[] { 1, 0, offset, pose.Length }) w.Write(v);
            w.Write(idx); w.Write(pos); w.Write(uv); w.Write(pose);
            return ms.ToArray();
        }

        /// <summary>Mode 0 (TSDF bricks at resolution 96 + calibration), both payloads LZ4.</summary>
        public static byte[] Tsdf(uint[] bricks, byte[] voxels, float[] calibration, int cameras)
        {
            byte[] calib = Lz4(Bytes(calibration));
            byte[] tsdfPlain = new byte[bricks.Length * 4 + voxels.Length];
            Buffer.BlockCopy(bricks, 0, tsdfPlain, 0, bricks.Length * 4);
            Buffer.BlockCopy(voxels, 0, tsdfPlain, bricks.Length * 4, voxels.Length);
            byte[] tsdf = Lz4(tsdfPlain);

            int offset = 84 + 16 + 28;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            General(w, 0, 1, 1, 0);
            foreach (int v in new[] { cameras, 1, offset, calib.Length }) w.Write(v);
            foreach (int v in new[] { 96, 96, 96, bricks.Length, 1, offset + calib.Length, tsdf.Length }) w.Write(v);
            w.Write(calib); w.Write(tsdf);
            return ms.ToArray();
        }

        /// <summary>A recording: 92-byte header (frame count at byte 4), the frame length table, the frames.</summary>
        public static byte[] Recording(params byte[][] frames)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((byte)1); w.Write(new byte[3]);
            w.Write(frames.Length);
            w.Write(new byte[92 - 8]);
            foreach (var f in frames) w.Write(f.Length);
            foreach (var f in frames) w.Write(f);
            return ms.ToArray();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
