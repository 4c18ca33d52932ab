// Byte layout shared with the TelneMex client (011 NetworkWriter/NetworkReader/Compression): little
// endian fixed-size values, LEB128 varints, zigzag for signed varints, strings as varint(length+1)+UTF-8
// (0 = null), client ids as two bytes, object ids as varints.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace IxsaRa.RoomServer
{
    enum Command : byte
    {
        SetId = 1, RequestIdSpace = 2, AssignIdSpace = 3, Ready = 4, Ping = 5, Pong = 6, Time = 7, TypeInfo = 8,
        Delete = 12, Lock = 13, Unlock = 14, SetProperty = 15, SetOwner = 17, PeerMessage = 18,
        TransformUpdate = 20, Register = 21, BlobUpdate = 22,
    }

    sealed class WireReader
    {
        readonly byte[] data;
        int position;

        public WireReader(byte[] data) { this.data = data; }

        public int Position => position;
        public int Remaining => data.Length - position;

        ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > Remaining) throw new EndOfStreamException("frame too short");
            var span = new ReadOnlySpan<byte>(data, position, count);
            position += count;
            return span;
        }

        public byte Byte() => Take(1)[0];
        public ushort UShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public uint UInt() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public double Double() => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(Take(8)));

        public ulong VarUInt()
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = Byte();
                value |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) return value;
            }
            throw new InvalidDataException("varint too long");
        }

        public long VarInt()
        {
            ulong v = VarUInt();
            return (long)(v >> 1) ^ -(long)(v & 1);
        }

        public uint ObjectId()
        {
            ulong id = VarUInt();
            if (id > uint.MaxValue) throw new InvalidDataException("object id out of range");
            return (uint)id;
        }

        public string String()
        {
            ulong n = VarUInt();
            if (n == 0) return null;
            if (n - 1 > (ulong)Remaining) throw new EndOfStreamException("string longer than frame");
            return Encoding.UTF8.GetString(Take((int)(n - 1)));
        }

        public byte[] Rest() => Take(Remaining).ToArray();
    }

    sealed class WireWriter
    {
        readonly MemoryStream stream = new MemoryStream();

        public WireWriter(Command command) { Byte((byte)command); }

        public WireWriter Byte(byte b) { stream.WriteByte(b); return this; }
        public WireWriter Bytes(byte[] b) { stream.Write(b, 0, b.Length); return this; }

        public WireWriter UShort(ushort v)
        {
            Span<byte> s = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(s, v);
            stream.Write(s);
            return this;
        }

        public WireWriter UInt(uint v)
        {
            Span<byte> s = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(s, v);
            stream.Write(s);
            return this;
        }

        public WireWriter Double(double v)
        {
            Span<byte> s = stackalloc byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(s, BitConverter.DoubleToInt64Bits(v));
            stream.Write(s);
            return this;
        }

        public WireWriter VarUInt(ulong v)
        {
            while (v >= 0x80) { stream.WriteByte((byte)(v | 0x80)); v >>= 7; }
            stream.WriteByte((byte)v);
            return this;
        }

        public WireWriter VarInt(long v) => VarUInt((ulong)((v << 1) ^ (v >> 63)));

        public WireWriter String(string s)
        {
            if (s == null) return VarUInt(0);
            byte[] b = Encoding.UTF8.GetBytes(s);
            VarUInt((ulong)b.Length + 1);
            return Bytes(b);
        }

        public byte[] ToArray() => stream.ToArray();
    }
}
