// Stand-in for UnityEngine.ScriptableObject (Unity engine): a data asset object; CreateInstance makes a blank one.
namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Object.CreateInstance(typeof(T));
    }
}
