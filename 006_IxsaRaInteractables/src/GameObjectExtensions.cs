using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Interactables
{
    public static class GameObjectExtensions
    {
        /// <summary>
        /// Components of type T on this object and its descendants (inactive ones included), in
        /// hierarchy order. A descendant carrying a TStop component is a boundary: it and its
        /// subtree are left out. The stop component passed in (usually the caller itself) is not
        /// returned.
        /// </summary>
        public static List<T> GetComponentsInChildrenUntil<T, TStop>(this GameObject gameObject, TStop self)
            where T : Component where TStop : Component
        {
            List<T> result = new List<T>();
            Collect(gameObject.transform, true, self, result);
            return result;
        }

        private static void Collect<T, TStop>(Transform t, bool isRoot, TStop self, List<T> result)
            where T : Component where TStop : Component
        {
            if (!isRoot && t.GetComponent<TStop>() != null) return;
            foreach (T component in t.GetComponents<T>())
            {
                if (!ReferenceEquals(component, self)) result.Add(component);
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Collect(t.GetChild(i), false, self, result);
            }
        }
    }
}
