// Stand-in for UnityEngine.Material (Unity engine), members used by 007: tags, vectors, arrays, keywords, textures held in the material.
namespace UnityEngine
{
    public partial class Material
    {
        // Tags and keywords live in the property table (under "#tag:" / "#keyword:" keys) so that the copy constructor copies them too.
        public bool enableInstancing;

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetVector(string name, Vector4 value) => properties[name] = value;
        public Vector4 GetVector(string name) => properties.TryGetValue(name, out var v) && v is Vector4 x ? x : default;
        public void SetVectorArray(string name, Vector4[] values) => properties[name] = (Vector4[])values.Clone();
        public Vector4[] GetVectorArray(string name) => properties.TryGetValue(name, out var v) ? v as Vector4[] : null;
        public void SetFloatArray(string name, float[] values) => properties[name] = (float[])values.Clone();
        public float[] GetFloatArray(string name) => properties.TryGetValue(name, out var v) ? v as float[] : null;
        public void SetOverrideTag(string tag, string value) => properties["#tag:" + tag] = value;
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => properties.TryGetValue("#tag:" + tag, out var v) ? (string)v : defaultValue;
        public void EnableKeyword(string keyword) => properties["#keyword:" + keyword] = true;
        public void DisableKeyword(string keyword) => properties.Remove("#keyword:" + keyword);
        public bool IsKeywordEnabled(string keyword) => properties.ContainsKey("#keyword:" + keyword);
    }
}
