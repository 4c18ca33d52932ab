// Stand-in for UnityEngine.SceneManagement (Unity engine): one active scene whose root objects are the parentless objects; no scene
// files are in the build, so build indices are -1 and (additive) loads and unloads complete without content.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded => true;
        public bool IsValid() => true;

        public static bool operator ==(Scene a, Scene b) => a.name == b.name && a.buildIndex == b.buildIndex;
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public override bool Equals(object obj) => obj is Scene s && s == this;
        public override int GetHashCode() => (name ?? "").GetHashCode() ^ buildIndex;

        public GameObject[] GetRootGameObjects() =>
            Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null).Select(t => t.gameObject).ToArray();
    }

    public static partial class SceneManager
    {
        static Scene active = new Scene { name = "Main", buildIndex = 0 };
        public static Scene GetActiveScene() => active;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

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

    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public static class SceneUtility
    {
        /// <summary>The stand-in build holds no scene files: every path gives -1.</summary>
        public static int GetBuildIndexByScenePath(string scenePath) => -1;
    }
}
