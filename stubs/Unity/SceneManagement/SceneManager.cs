// Stand-in for UnityEngine.SceneManagement (Unity engine): one active scene; no scene files are loaded.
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
    }

    public static partial class SceneManager
    {
        static Scene active = new Scene { name = "Main", buildIndex = 0 };
        public static Scene GetActiveScene() => active;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
    }
}
