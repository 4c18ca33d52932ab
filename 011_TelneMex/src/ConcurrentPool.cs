/*
 * Thread-safe object pool backed by a ConcurrentBag. Get hands out a stored object or makes a new
 * one with the generator, and Return puts an object back.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace TelneMex {
    public class ConcurrentPool<T> {
        private readonly Func<T> objectGenerator;
        private readonly ConcurrentBag<T> objects = new ConcurrentBag<T>();

        public ConcurrentPool(Func<T> objectGenerator, int initialCapacity) {
            this.objectGenerator = objectGenerator;
            // Pre-fills the bag, so the first initialCapacity calls to Get need no generator call.
            for (int i = 0; i < initialCapacity; i++) {
                objects.Add(objectGenerator());
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T Get() {
            if (objects.TryTake(out T item))
                return item;

            return objectGenerator();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Return(T item) {
            // Nothing caps the pool's size, and items are stored exactly as returned.
            objects.Add(item);
        }

        /// <summary>
        /// Counts only the objects sitting in the bag, not those handed out.
        /// </summary>
        public int Count => objects.Count;
    }
}
