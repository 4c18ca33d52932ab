// Stand-in for Unity.Collections (Unity Collections package): NativeArray<T> over a managed array; Allocator is only a label.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] items;

        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }

        public int Length => items?.Length ?? 0;
        public bool IsCreated => items != null;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public T[] ToArray() => (T[])items.Clone();

        public void Dispose()
        {
            if (items == null) throw new ObjectDisposedException("NativeArray was not allocated or is already disposed");
            items = null;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
