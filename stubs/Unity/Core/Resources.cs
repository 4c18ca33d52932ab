// Stand-in for UnityEngine.Resources (Unity engine): prefabs read from Resources/<path>.prefab.json next to the program;
// art (textures, sprites, materials, clips, ...) is a blank placeholder of the requested type; text assets (.json .txt .bytes
// .csv .xml, their bytes) and compute shaders (.compute, a placeholder: no shader source runs) are read from files under Resources/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type type)
        {
            string file = Path.Combine(Root, path + ".prefab.json");
            bool component = typeof(Component).IsAssignableFrom(type);
            if (File.Exists(file) && (type.IsAssignableFrom(typeof(GameObject)) || component))
            {
                if (!prefabs.TryGetValue(path, out var prefab) || prefab == null)
                    prefabs[path] = prefab = ReadPrefab(JObject.Parse(File.ReadAllText(file)));
                return component ? prefab.GetComponent(type) : prefab;
            }
            var fileAsset = LoadAssetFile(path, type);
            if (fileAsset != null) return fileAsset;
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type == typeof(Object))
                return null;
            // Unlike Unity, whose Resources.Load gives null when no asset exists at the path, any
            // other type not found as a file here yields a new blank instance of that type, named
            // after the last segment of the path.
            var art = (Object)Object.CreateInstance(type);
            art.name = Path.GetFileName(path);
            return art;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            // Only .prefab.json files in the folder are listed, so text assets and compute shaders
            // there never appear in the result, whereas Unity returns every asset of type T found
            // at the path.
            return Directory.GetFiles(dir, "*.prefab.json")
                .Select(f => Load<T>(Path.Combine(path, Path.GetFileName(f).Replace(".prefab.json", ""))))
                .Where(o => o != null).ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            // The asset is loaded synchronously and the request is completed before it is
            // returned, whereas in Unity the request is not done at once.
            var request = new ResourceRequest { asset = Load<T>(path) };
            request.Complete();
            return request;
        }

        /// <summary>
        /// Nothing is unloaded and the operation is already complete when returned, unlike Unity,
        /// which frees assets no longer referenced.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }

        /// <summary>Builds the prefab asset: {name, tag, layer, active, rect, position:[x,y,z] (local), components:[{type, fields}], children:[...]}.
        /// A field value {"ref": "child/path", "type": "Component type"} refers to an object inside the prefab (a list field takes an array of them);
        /// {"resource": "path"} refers to another prefab asset under Resources/; {"calls": [...]} wires an event's persistent calls.</summary>
        static GameObject ReadPrefab(JObject json)
        {
            Player.LoadingAsset = true;
            var pending = new List<(Component c, JObject fields)>();
            GameObject root;
            try { root = Build(json, null, pending); }
            finally { Player.LoadingAsset = false; }
            foreach (var (c, fields) in pending)
                foreach (var p in fields.Properties())
                {
                    var f = Object.AllFields(c.GetType()).FirstOrDefault(x => x.Name == p.Name);
                    if (f == null) continue;
                    if (p.Value is JObject ev && ev["calls"] is JArray calls && f.GetValue(c) is Events.UnityEventBase e)
                    {
                        // persistent calls of an event: {"calls": [{"ref": "child/path" ("" = the root), "type": "Component type", "method": "Name"}]}
                        foreach (JObject call in calls)
                        {
                            var t = (string)call["ref"] == "" ? root.transform : root.transform.Find((string)call["ref"]);
                            e.persistentCalls.Add(new Events.UnityEventBase.PersistentCall { target = t.GetComponent(FindType((string)call["type"])), methodName = (string)call["method"] });
                        }
                    }
                    else if (p.Value is JObject a && a["resource"] != null)
                        f.SetValue(c, Load((string)a["resource"], f.FieldType));
                    else if (p.Value is JObject o && o["ref"] != null)
                    {
                        var t = root.transform.Find((string)o["ref"]);
                        Object target = t == null ? null : o["type"] == null ? t.gameObject : (Object)t.GetComponent(FindType((string)o["type"]));
                        f.SetValue(c, target);
                    }
                    else if (p.Value is JArray refs && refs.Count > 0 && refs.All(x => x is JObject xo && xo["ref"] != null))
                    {
                        // A list of references to objects inside the prefab (e.g. List<GameObject> cameras).
                        var list = (System.Collections.IList)Activator.CreateInstance(f.FieldType);
                        foreach (JObject r in refs)
                        {
                            var t = root.transform.Find((string)r["ref"]);
                            list.Add(t == null ? null : r["type"] == null ? t.gameObject : (Object)t.GetComponent(FindType((string)r["type"])));
                        }
                        f.SetValue(c, list);
                    }
                    else f.SetValue(c, p.Value.ToObject(f.FieldType));
                }
            return root;
        }

        static GameObject Build(JObject json, Transform parent, List<(Component, JObject)> pending)
        {
            var go = new GameObject((string)json["name"] ?? "Prefab", json.Value<bool?>("rect") ?? false, true);
            go.layer = json.Value<int?>("layer") ?? 0;
            go.tag = (string)json["tag"] ?? go.tag;
            if (json["position"] is JArray p) go.transform.localPosition = new Vector3((float)p[0], (float)p[1], (float)p[2]);
            if (json.Value<bool?>("active") == false) go.SetActive(false);
            if (parent != null) go.transform.SetParentRaw(parent);
            foreach (JObject c in json["components"] as JArray ?? new JArray())
            {
                var type = FindType((string)c["type"]);
                var component = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.AddComponentSilently(type);
                if (c["fields"] is JObject fields) pending.Add((component, fields));
            }
            foreach (JObject child in json["children"] as JArray ?? new JArray()) Build(child, go.transform, pending);
            return go;
        }

        static Type FindType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
            ?? Type.GetType(name) // "Namespace.Type, Assembly" for an assembly not loaded yet
            ?? throw new ArgumentException("Unknown component type in prefab: " + name);

        static readonly string[] textExtensions = { ".json", ".txt", ".bytes", ".csv", ".xml" };

        // Loaded assets are plain managed objects; nothing to release.
        public static void UnloadAsset(Object assetToUnload) { }

        static Object LoadAssetFile(string path, Type type)
        {
            string dir = Path.GetDirectoryName(Path.Combine(Root, path));
            if (!Directory.Exists(dir)) return null;
            string stem = Path.GetFileName(path);
            foreach (string file in Directory.GetFiles(dir, stem + ".*"))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (Path.GetFileNameWithoutExtension(file) != stem) continue;
                if (textExtensions.Contains(ext) && type.IsAssignableFrom(typeof(TextAsset)))
                    return new TextAsset(File.ReadAllBytes(file)) { name = stem };
                if (ext == ".compute" && type.IsAssignableFrom(typeof(ComputeShader)))
                    return new ComputeShader { name = stem };
            }
            return null;
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }
}
