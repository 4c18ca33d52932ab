// Stand-in for UnityEngine.ScriptableObject (Unity engine): data assets created in code.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Object.CreateInstance(type);
            so.name = "";
            return so;
        }
    }
}
