// Stand-in for UnityEngine.SceneManagement.Scene.GetRootGameObjects (Unity engine): the parentless objects of the one scene.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public GameObject[] GetRootGameObjects() =>
            Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null).Select(t => t.gameObject).ToArray();
    }
}
