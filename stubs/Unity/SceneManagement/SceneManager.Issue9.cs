// Stand-in for UnityEngine.SceneManagement additive scene loading (Unity engine): no scene files are in the build, so build indices are -1 and loads/unloads complete without content.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public partial struct Scene
    {
        public static bool operator ==(Scene a, Scene b) => a.name == b.name && a.buildIndex == b.buildIndex;
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public override bool Equals(object obj) => obj is Scene s && s == this;
        public override int GetHashCode() => (name ?? "").GetHashCode() ^ buildIndex;
    }

    public static partial class SceneManager
    {
        public static Scene GetSceneByName(string name) => new Scene { name = name, buildIndex = -1 };

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options)
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }

    public static class SceneUtility
    {
        /// <summary>The stand-in build holds no scene files: every path gives -1.</summary>
        public static int GetBuildIndexByScenePath(string scenePath) => -1;
    }
}
