using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// Growing byte buffer for one outgoing message. Fixed-size values are little endian; object ids,
    /// string lengths and the long vectors use varints (see Compression), client ids are two bytes.
    /// Position is the write offset and the length of the message; setting it to 0 reuses the writer.
    /// </summary>
    public class NetworkWriter {
        byte[] buffer = new byte[256];

        public int Position { get; set; }

        void Ensure(int count) {
            if (Position + count > buffer.Length) {
                Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Position + count));
            }
        }

        public byte[] ToArray() {
            byte[] data = new byte[Position];
            Array.Copy(buffer, data, Position);
            return data;
        }

        public void WriteByte(byte value) {
            Ensure(1);
            buffer[Position++] = value;
        }

        public void WriteBool(bool value) {
            WriteByte((byte)(value ? 1 : 0));
        }

        public void WriteUShort(ushort value) {
            Ensure(2);
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(Position), value);
            Position += 2;
        }

        public void WriteUInt(uint value) {
            Ensure(4);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(Position), value);
            Position += 4;
        }

        public void WriteFloat(float value) {
            WriteUInt((uint)BitConverter.SingleToInt32Bits(value));
        }

        public void WriteDouble(double value) {
            Ensure(8);
            BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(Position), BitConverter.DoubleToInt64Bits(value));
            Position += 8;
        }

        /// <summary>
        /// Varint of the UTF-8 byte count plus one, then the bytes; 0 stands for null.
        /// </summary>
        public void WriteString(string value) {
            if (value == null) {
                Compression.CompressVarUInt(this, 0);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            Compression.CompressVarUInt(this, (ulong)bytes.Length + 1);
            WriteByteSpan(bytes);
        }

        /// <summary>
        /// The raw in-memory bytes of T (little endian on every platform the app runs on).
        /// </summary>
        public void WriteBlittable<T>(T value) where T : unmanaged {
            int size = Marshal.SizeOf<T>();
            Ensure(size);
            MemoryMarshal.Write(buffer.AsSpan(Position, size), in value);
            Position += size;
        }

        public void WriteVector3(Vector3 value) {
            WriteFloat(value.x);
            WriteFloat(value.y);
            WriteFloat(value.z);
        }

        public void WriteQuaternion(Quaternion value) {
            WriteFloat(value.x);
            WriteFloat(value.y);
            WriteFloat(value.z);
            WriteFloat(value.w);
        }

        public void WriteVector3Long(Vector3Long value) {
            Compression.CompressVarInt(this, value.x);
            Compression.CompressVarInt(this, value.y);
            Compression.CompressVarInt(this, value.z);
        }

        public void WriteQuaternionLong(QuaternionLong value) {
            Compression.CompressVarInt(this, value.x);
            Compression.CompressVarInt(this, value.y);
            Compression.CompressVarInt(this, value.z);
            Compression.CompressVarInt(this, value.w);
        }

        public void WriteObjectId(uint id) {
            Compression.CompressVarUInt(this, id);
        }

        public void WriteClientId(ushort id) {
            WriteUShort(id);
        }

        public void WriteByteSpan(ReadOnlySpan<byte> data) {
            Ensure(data.Length);
            data.CopyTo(buffer.AsSpan(Position));
            Position += data.Length;
        }
    }
}
