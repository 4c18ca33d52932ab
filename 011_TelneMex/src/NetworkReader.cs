/*
 * Reads fields one after another from a byte segment, moving a single cursor forward. Every read
 * goes through Take, which checks the count against what is left, so a short message throws before
 * the cursor moves. Fixed-size values are little endian. Varints are decoded by Compression, which
 * calls back into ReadByte. Fields must be read in the order the writer wrote them, because there
 * is no way to step back.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// Reads one incoming message in the layout NetworkWriter produces. Reading past the end throws
    /// EndOfStreamException, so a truncated frame fails instead of yielding made-up values.
    /// </summary>
    public class NetworkReader {
        readonly ArraySegment<byte> data;
        int position;

        public NetworkReader(ArraySegment<byte> segment) {
            data = segment;
        }

        public int Remaining => data.Count - position;

        /// <summary>
        /// A negative count is rejected too. The returned span points into the shared array rather
        /// than holding a copy.
        /// </summary>
        ReadOnlySpan<byte> Take(int count) {
            if (count < 0 || count > Remaining) {
                throw new EndOfStreamException("NetworkReader: need " + count + " bytes, " + Remaining + " left");
            }
            var span = new ReadOnlySpan<byte>(data.Array, data.Offset + position, count);
            position += count;
            return span;
        }

        public byte ReadByte() {
            return Take(1)[0];
        }

        public bool ReadBool() {
            return ReadByte() != 0;
        }

        public ushort ReadUShort() {
            return BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        }

        public uint ReadUInt() {
            return BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        }

        public float ReadFloat() {
            // The four bytes are reinterpreted as float bits, not converted as a number.
            return BitConverter.Int32BitsToSingle((int)ReadUInt());
        }

        public double ReadDouble() {
            return BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(Take(8)));
        }

        /// <summary>
        /// With allowNull false a null string on the wire reads as "".
        /// </summary>
        public string ReadString(bool allowNull) {
            // The length is stored plus one so that 0 can mean null. For example, "ab" arrives as
            // 3 followed by two bytes.
            ulong lengthPlusOne = Compression.DecompressVarUInt(this);
            if (lengthPlusOne == 0) {
                return allowNull ? null : "";
            }
            // This is checked while the length is still a ulong, so an oversized varint is
            // rejected before the cast to int.
            if (lengthPlusOne - 1 > (ulong)Remaining) {
                throw new EndOfStreamException("NetworkReader: string longer than the message");
            }
            return Encoding.UTF8.GetString(Take((int)(lengthPlusOne - 1)));
        }

        public T ReadBlittable<T>() where T : unmanaged {
            // The size used here must match the one WriteBlittable uses for the same T.
            return MemoryMarshal.Read<T>(Take(Marshal.SizeOf<T>()));
        }

        public Vector3 ReadVector3() {
            float x = ReadFloat();
            float y = ReadFloat();
            float z = ReadFloat();
            return new Vector3(x, y, z);
        }

        public Quaternion ReadQuaternion() {
            float x = ReadFloat();
            float y = ReadFloat();
            float z = ReadFloat();
            float w = ReadFloat();
            return new Quaternion(x, y, z, w);
        }

        public Vector3Long ReadVector3Long() {
            long x = Compression.DecompressVarInt(this);
            long y = Compression.DecompressVarInt(this);
            long z = Compression.DecompressVarInt(this);
            return new Vector3Long(x, y, z);
        }

        public QuaternionLong ReadQuaternionLong() {
            long x = Compression.DecompressVarInt(this);
            long y = Compression.DecompressVarInt(this);
            long z = Compression.DecompressVarInt(this);
            long w = Compression.DecompressVarInt(this);
            return new QuaternionLong(x, y, z, w);
        }

        public uint ReadObjectId() {
            // The varint can carry up to 64 bits, so any id beyond the uint range is refused.
            ulong id = Compression.DecompressVarUInt(this);
            if (id > uint.MaxValue) {
                throw new InvalidDataException("NetworkReader: object id out of range");
            }
            return (uint)id;
        }

        public ushort ReadClientId() {
            return ReadUShort();
        }

        public void ReadBytes(byte[] bytes, int count) {
            // Fails when fewer than count bytes remain, and also when the destination array is
            // shorter than count.
            Take(count).CopyTo(bytes);
        }
    }
}
