using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.CameraRaycast
{
    /// <summary>
    /// Maps the object ids rendered into the raycast probe image to GameObjects. Ids start at 1
    /// (0 = no object) and are reused after removal, so they stay small enough for the RGBA
    /// encoding the probe decodes.
    /// </summary>
    public class LookupTable
    {
        private static LookupTable instance;
        public static LookupTable Instance => instance ?? (instance = new LookupTable());

        private readonly Dictionary<int, GameObject> objects = new Dictionary<int, GameObject>();
        private readonly Dictionary<GameObject, int> ids = new Dictionary<GameObject, int>();
        private readonly SortedSet<int> freeIds = new SortedSet<int>();
        private int nextId = 1;

        /// <summary>Returns the object's id, registering it first when it has none.</summary>
        public int RegisterGameObject(GameObject go)
        {
            if (go == null) return 0;
            if (ids.TryGetValue(go, out int existing)) return existing;
            int id;
            if (freeIds.Count > 0)
            {
                id = freeIds.Min;
                freeIds.Remove(id);
            }
            else
            {
                id = nextId++;
            }
            objects[id] = go;
            ids[go] = id;
            return id;
        }

        /// <summary>The object for an id, or null when the id is unknown or its object was destroyed.</summary>
        public GameObject GetGameObject(int id)
        {
            return objects.TryGetValue(id, out var go) && go != null ? go : null;
        }

        /// <summary>0 when the object is not registered.</summary>
        public int GetGameObjectID(GameObject go)
        {
            return go != null && ids.TryGetValue(go, out int id) ? id : 0;
        }

        public void RemoveGameObject(int id)
        {
            if (!objects.TryGetValue(id, out var go)) return;
            objects.Remove(id);
            if ((object)go != null) ids.Remove(go);
            freeIds.Add(id);
        }

        public void CleanUp()
        {
            objects.Clear();
            ids.Clear();
            freeIds.Clear();
            nextId = 1;
        }
    }
}
