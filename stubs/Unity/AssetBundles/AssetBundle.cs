// Stand-in for UnityEngine.AssetBundle and UnityWebRequestAssetBundle (Unity engine): a bundle is downloaded over real HTTP in the plainest
// form the stand-in reads: a JSON object {"assets": {"<name>": <prefab as in Resources/*.prefab.json>}}.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        internal JObject assets;
        readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();
        static readonly MethodInfo readPrefab = typeof(Resources).GetMethod("ReadPrefab", BindingFlags.NonPublic | BindingFlags.Static);

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        public Object LoadAsset(string name, Type type)
        {
            if (!(assets?[name] is JObject json) || !type.IsAssignableFrom(typeof(GameObject))) return null;
            if (!loaded.TryGetValue(name, out var prefab) || prefab == null)
                loaded[name] = prefab = (GameObject)readPrefab.Invoke(null, new object[] { json });
            return prefab;
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        /// <summary>The bundle read from the downloaded bytes; null when they are not a bundle.</summary>
        public static AssetBundle GetContent(UnityWebRequest www)
        {
            var bytes = www.downloadHandler?.data;
            if (bytes == null) return null;
            try
            {
                var root = JObject.Parse(Encoding.UTF8.GetString(bytes));
                return root["assets"] is JObject assets ? new AssetBundle { assets = assets, name = www.url } : null;
            }
            catch (Newtonsoft.Json.JsonException) { return null; }
        }
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(), null);
    }
}
