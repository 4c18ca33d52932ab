// Server-side aggregate properties: each client sends its own contribution; the server sends every
// client the combination (SUM of numbers, Or of booleans) in the value's own binary form.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace IxsaRa.RoomServer
{
    static class Aggregates
    {
        public const byte Sum = 1, Or = 2;

        public static bool CanCombine(PropertyType type)
        {
            if (type.aggregate == Or) return type.typeName == "Boolean";
            if (type.aggregate == Sum) return Size(type.typeName) > 0;
            return false;
        }

        static int Size(string typeName)
        {
            switch (typeName)
            {
                case "Byte": return 1;
                case "Int16": case "UInt16": return 2;
                case "Int32": case "UInt32": case "Single": return 4;
                case "Int64": case "UInt64": case "Double": return 8;
                default: return 0;
            }
        }

        public static byte[] Combine(PropertyType type, IEnumerable<byte[]> contributions)
        {
            if (type.aggregate == Or)
            {
                bool any = false;
                foreach (var c in contributions) any |= c.Length > 0 && c[0] != 0;
                return new[] { (byte)(any ? 1 : 0) };
            }
            int size = Size(type.typeName);
            double sumFloat = 0;
            long sumInt = 0;
            foreach (var c in contributions)
            {
                if (c.Length < size) continue;
                switch (type.typeName)
                {
                    case "Byte": sumInt += c[0]; break;
                    case "Int16": sumInt += BinaryPrimitives.ReadInt16LittleEndian(c); break;
                    case "UInt16": sumInt += BinaryPrimitives.ReadUInt16LittleEndian(c); break;
                    case "Int32": sumInt += BinaryPrimitives.ReadInt32LittleEndian(c); break;
                    case "UInt32": sumInt += BinaryPrimitives.ReadUInt32LittleEndian(c); break;
                    case "Int64": sumInt += BinaryPrimitives.ReadInt64LittleEndian(c); break;
                    case "UInt64": sumInt += (long)BinaryPrimitives.ReadUInt64LittleEndian(c); break;
                    case "Single": sumFloat += BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(c)); break;
                    case "Double": sumFloat += BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(c)); break;
                }
            }
            byte[] result = new byte[size];
            switch (type.typeName)
            {
                case "Byte": result[0] = (byte)sumInt; break;
                case "Int16": case "UInt16": BinaryPrimitives.WriteUInt16LittleEndian(result, (ushort)sumInt); break;
                case "Int32": case "UInt32": BinaryPrimitives.WriteUInt32LittleEndian(result, (uint)sumInt); break;
                case "Int64": case "UInt64": BinaryPrimitives.WriteInt64LittleEndian(result, sumInt); break;
                case "Single": BinaryPrimitives.WriteInt32LittleEndian(result, BitConverter.SingleToInt32Bits((float)sumFloat)); break;
                case "Double": BinaryPrimitives.WriteInt64LittleEndian(result, BitConverter.DoubleToInt64Bits(sumFloat)); break;
            }
            return result;
        }
    }
}
