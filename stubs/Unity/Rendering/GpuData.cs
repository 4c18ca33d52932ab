// Stand-in helper (Unity engine GPU memory): byte copies between managed arrays and the byte store of a GPU buffer holder.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    static class GpuData
    {
        public static int ElementSize(Array a) => Marshal.SizeOf(a.GetType().GetElementType());

        // Copies count elements of src (from srcIndex) to store at byte offset dstByte.
        public static void Write(Array src, int srcIndex, byte[] store, int dstByte, int count)
        {
            int size = ElementSize(src);
            var h = GCHandle.Alloc(src, GCHandleType.Pinned);
            try { Marshal.Copy(IntPtr.Add(h.AddrOfPinnedObject(), srcIndex * size), store, dstByte, count * size); }
            finally { h.Free(); }
        }

        public static void Read(byte[] store, int srcByte, Array dst, int count)
        {
            int size = ElementSize(dst);
            var h = GCHandle.Alloc(dst, GCHandleType.Pinned);
            try { Marshal.Copy(store, srcByte, h.AddrOfPinnedObject(), Math.Min(count * size, store.Length - srcByte)); }
            finally { h.Free(); }
        }
    }
}
