// Stand-in for UnityEngine.Resources (Unity engine), non-prefab assets kept as files under Resources/: text assets
// (.json .txt .bytes .csv .xml, their bytes) and compute shaders (.compute, a placeholder: no shader source runs).
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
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
}
