// Stand-in for Unity.Collections.NativeArray<T> (Unity Collections package): a typed view on managed bytes
// (own storage, or the memory of a GPU buffer holder for ComputeBuffer.BeginWrite).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        byte[] store;
        int byteOffset;
        int length;

        /// <summary>
        /// The allocator argument is ignored and storage is a managed byte array, whereas Unity
        /// allocates native memory from the named allocator.
        /// </summary>
        public NativeArray(int length, Allocator allocator)
        {
            store = new byte[length * Marshal.SizeOf<T>()];
            byteOffset = 0;
            this.length = length;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator)
        {
            Copy(array, 0, this, 0, array.Length);
        }

        internal static NativeArray<T> View(byte[] store, int byteOffset, int length) =>
            new NativeArray<T> { store = store, byteOffset = byteOffset, length = length };

        public int Length => length;
        public bool IsCreated => store != null;

        Span<T> Span => MemoryMarshal.Cast<byte, T>(new Span<byte>(store, byteOffset, length * Marshal.SizeOf<T>()));

        public T this[int index]
        {
            get => Span[index];
            set => Span[index] = value;
        }

        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct
        {
            if (expectedTypeSize != Marshal.SizeOf<T>()) throw new InvalidOperationException("Type size does not match the array's element size");
            return NativeArray<U>.View(store, byteOffset, length * Marshal.SizeOf<T>() / Marshal.SizeOf<U>());
        }

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            new ReadOnlySpan<T>(src, srcIndex, length).CopyTo(dst.Span.Slice(dstIndex, length));
        }

        public T[] ToArray() => Span.ToArray();

        public void Dispose() { store = null; length = 0; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
