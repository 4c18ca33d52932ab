using System;
using System.IO;
using UnityEngine;

namespace TelneMex {
    /// <summary>
    /// Varints (7 bits per byte, low group first, high bit = more follows), zigzag for signed values,
    /// quantization of vectors and rotations to whole steps, and the 32-bit "smallest three" rotation.
    /// </summary>
    public static class Compression {
        public static void CompressVarUInt(NetworkWriter writer, ulong value) {
            while (value >= 0x80) {
                writer.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            writer.WriteByte((byte)value);
        }

        public static ulong DecompressVarUInt(NetworkReader reader) {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7) {
                byte b = reader.ReadByte();
                value |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) {
                    return value;
                }
            }
            throw new InvalidDataException("Varint longer than 10 bytes");
        }

        /// <summary>
        /// Zigzag keeps small negative numbers short: 0, -1, 1, -2 become 0, 1, 2, 3.
        /// </summary>
        public static void CompressVarInt(NetworkWriter writer, long value) {
            CompressVarUInt(writer, (ulong)((value << 1) ^ (value >> 63)));
        }

        public static long DecompressVarInt(NetworkReader reader) {
            ulong v = DecompressVarUInt(reader);
            return (long)(v >> 1) ^ -(long)(v & 1);
        }

        public static void ScaleToLong(Vector3 value, float precision, out Vector3Long quantized) {
            quantized = new Vector3Long(ScaleToLong(value.x, precision), ScaleToLong(value.y, precision), ScaleToLong(value.z, precision));
        }

        public static void ScaleToLong(Quaternion value, float precision, out QuaternionLong quantized) {
            quantized = new QuaternionLong(ScaleToLong(value.x, precision), ScaleToLong(value.y, precision),
                ScaleToLong(value.z, precision), ScaleToLong(value.w, precision));
        }

        static long ScaleToLong(float value, float precision) {
            return (long)Math.Round((double)value / precision);
        }

        public static Vector3 ScaleToFloat(Vector3Long value, float precision) {
            return new Vector3((float)(value.x * (double)precision), (float)(value.y * (double)precision), (float)(value.z * (double)precision));
        }

        public static Quaternion ScaleToFloat(QuaternionLong value, float precision) {
            double x = value.x * (double)precision, y = value.y * (double)precision;
            double z = value.z * (double)precision, w = value.w * (double)precision;
            double length = Math.Sqrt(x * x + y * y + z * z + w * w);
            if (length < 1e-9) {
                return Quaternion.identity;
            }
            return new Quaternion((float)(x / length), (float)(y / length), (float)(z / length), (float)(w / length));
        }

        const float QuaternionRange = 0.70710678f; // the three smaller components lie within ±1/√2
        const uint TenBits = 0x3ff;

        /// <summary>
        /// Bits 30-31 hold the index of the largest component (dropped, rebuilt from unit length);
        /// the other three are 10 bits each over ±1/√2. The sign is flipped so the dropped one is
        /// positive, which describes the same rotation.
        /// </summary>
        public static uint CompressQuaternion(Quaternion q) {
            float[] c = { q.x, q.y, q.z, q.w };
            int largest = 0;
            for (int i = 1; i < 4; i++) {
                if (Math.Abs(c[i]) > Math.Abs(c[largest])) {
                    largest = i;
                }
            }
            float sign = c[largest] < 0 ? -1f : 1f;
            uint result = (uint)largest << 30;
            int shift = 20;
            for (int i = 0; i < 4; i++) {
                if (i == largest) {
                    continue;
                }
                float v = Mathf.Clamp(c[i] * sign, -QuaternionRange, QuaternionRange);
                uint bits = (uint)Math.Round((v + QuaternionRange) / (2 * QuaternionRange) * TenBits);
                result |= bits << shift;
                shift -= 10;
            }
            return result;
        }

        public static Quaternion DecompressQuaternion(uint data) {
            int largest = (int)(data >> 30);
            float[] c = new float[4];
            int shift = 20;
            float sumSquares = 0;
            for (int i = 0; i < 4; i++) {
                if (i == largest) {
                    continue;
                }
                uint bits = (data >> shift) & TenBits;
                c[i] = bits / (float)TenBits * (2 * QuaternionRange) - QuaternionRange;
                sumSquares += c[i] * c[i];
                shift -= 10;
            }
            c[largest] = (float)Math.Sqrt(Math.Max(0f, 1f - sumSquares));
            float length = (float)Math.Sqrt(sumSquares + c[largest] * c[largest]);
            return new Quaternion(c[0] / length, c[1] / length, c[2] / length, c[3] / length);
        }
    }

    /// <summary>
    /// Writes a quantized vector as its change against the last one sent: three zigzag varints, the
    /// same shape as NetworkWriter.WriteVector3Long, so a reader can skip either form alike.
    /// </summary>
    public static class DeltaCompression {
        public static void Compress(NetworkWriter writer, Vector3Long last, Vector3Long current) {
            Compression.CompressVarInt(writer, current.x - last.x);
            Compression.CompressVarInt(writer, current.y - last.y);
            Compression.CompressVarInt(writer, current.z - last.z);
        }

        public static Vector3Long Decompress(NetworkReader reader, Vector3Long last) {
            long dx = Compression.DecompressVarInt(reader);
            long dy = Compression.DecompressVarInt(reader);
            long dz = Compression.DecompressVarInt(reader);
            return new Vector3Long(last.x + dx, last.y + dy, last.z + dz);
        }
    }
}
