using System.Collections.Generic;

namespace IxsaRa.Interactables
{
    public static class ListExtensions
    {
        /// <summary>
        /// Makes this list an element-wise copy of source (same count, same order).
        /// </summary>
        public static void CopyFrom<T>(this List<T> list, List<T> source)
        {
            if (ReferenceEquals(list, source)) return;
            list.Clear();
            list.AddRange(source);
        }

        /// <summary>
        /// Cuts the list to size, or pads it with default values up to size.
        /// </summary>
        public static void Resize<T>(this List<T> list, int size)
        {
            if (size < list.Count)
                list.RemoveRange(size, list.Count - size);
            else
                while (list.Count < size) list.Add(default(T));
        }
    }
}
