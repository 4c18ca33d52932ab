/*
 * Small helpers for logging byte segments and for hashing strings the same way in every process.
 */
using System;

namespace TelneMex
{
    public static class Extensions
    {
        public static string ToHexString(this ArraySegment<byte> segment)
        {
            // Gives hyphen-separated hex pairs, for example bytes 10 and 255 become "0A-FF".
            return BitConverter.ToString(segment.Array, segment.Offset, segment.Count);
        }

        public static int GetStableHashCode(this string text)
        {
            unchecked
            {
                // FNV-1a 32-bit offset basis and prime, so the hash does not vary between runs the
                // way string.GetHashCode can.
                uint hash = 2166136261;
                for (int i = 0; i < text.Length; ++i)
                {
                    // Only the low 8 bits of each UTF-16 char enter the hash.
                    byte c = (byte)text[i];
                    hash = (hash ^ c) * 16777619;
                }

                return (int)hash;
            }
        }
    }
}
