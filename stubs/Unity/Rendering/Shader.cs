// Stand-in for UnityEngine.Shader (Unity engine): found by name, property ids, global keywords held; no shader runs.
namespace UnityEngine
{
    public partial class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();

        static readonly System.Collections.Generic.HashSet<string> globalKeywords = new System.Collections.Generic.HashSet<string>();
        static Shader() { StandIn.Player.ResetHooks += () => globalKeywords.Clear(); }
        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);
    }
}
