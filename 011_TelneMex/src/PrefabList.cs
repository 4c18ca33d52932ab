/*
 * Keeps one shared name-to-prefab map. Each enabled PrefabList adds its prefabs under their
 * GameObject names and removes them again when disabled. Any code can look a prefab up by name
 * through the static methods.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelneMex
{
    public class PrefabList : MonoBehaviour
    {
        public List<GameObject> prefabs = new List<GameObject>();

        static Dictionary<string, GameObject> prefabDictionary = new Dictionary<string, GameObject>();

        public static void RegisterPrefab(string name, GameObject prefab)
        {
            // A duplicate name throws instead of replacing, so the first prefab registered under a
            // name stays.
            if (prefabDictionary.ContainsKey(name)) { throw new System.Exception($"Naming Collision: there's already a Prefab named '{name}'"); }
            prefabDictionary.Add(name, prefab);
        }

        public static void DeregisterPrefab(string name)
        {
            // Removing a name that is absent does nothing.
            prefabDictionary.Remove(name);
        }

        // Returns the prefab registered under the given name, or null if there is none.
        public static GameObject GetPrefabByName(string name)
        {
            if (prefabDictionary.TryGetValue(name, out GameObject prefab)) { return prefab; }
            return null;
        }

        void OnEnable()
        {
            foreach (GameObject prefab in prefabs) { RegisterPrefab(prefab.name, prefab); }
        }

        void OnDisable()
        {
            foreach (GameObject prefab in prefabs) { DeregisterPrefab(prefab.name); }
        }
    }
}
