// Stand-in for UnityEngine.Material (Unity engine): holds its shader, render queue and the values set on it (ints, floats, colours,
// vectors, matrices, arrays, textures, buffers, tags, keywords); nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            name = source.name;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// True only for names set on this material, tag and keyword entries included; Unity asks
        /// the shader, so a shader property never set here reads false in this stub.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        /// <summary>
        /// Kept as an int, so GetFloat on this name gives 0 here, while Unity's SetInt sets a float
        /// property.
        /// </summary>
        public void SetInt(string name, int value) => properties[name] = value;
        public int GetInt(string name) => properties.TryGetValue(name, out var v) && v is int i ? i : 0;
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out var v) && v is Color c ? c : Color.white;

        /// <summary>Blank material for Resources placeholders (art is a blank object of the requested type).</summary>
        internal Material() : this((Shader)null) { }

        public void SetInteger(string name, int value) => properties[name] = value;
        public void SetMatrix(string name, Matrix4x4 value) => properties[name] = value;
        public void SetMatrixArray(string name, Matrix4x4[] values) => properties[name] = (Matrix4x4[])values.Clone();
        public Matrix4x4[] GetMatrixArray(string name) => properties.TryGetValue(name, out var v) ? v as Matrix4x4[] : null;

        /// <summary>Colours are kept as a vector array, as Unity does.</summary>
        public void SetColorArray(string name, Color[] values) => properties[name] = values.Select(c => (Vector4)c).ToArray();

        public void SetBuffer(string name, ComputeBuffer value) => properties[name] = value;
        public void SetBuffer(string name, GraphicsBuffer value) => properties[name] = value;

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
        /// <summary>
        /// searchFallbacks is ignored and only override tags are seen; Unity also reads the tags
        /// declared in the shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => properties.TryGetValue("#tag:" + tag, out var v) ? (string)v : defaultValue;
        public void EnableKeyword(string keyword) => properties["#keyword:" + keyword] = true;
        public void DisableKeyword(string keyword) => properties.Remove("#keyword:" + keyword);
        public bool IsKeywordEnabled(string keyword) => properties.ContainsKey("#keyword:" + keyword);

        public void SetFloatArray(string name, List<float> values) => properties[name] = values.ToArray();
        public void SetVectorArray(string name, List<Vector4> values) => properties[name] = values.ToArray();

        public void GetFloatArray(string name, List<float> values)
        {
            values.Clear();
            if (properties.TryGetValue(name, out var v) && v is float[] a) values.AddRange(a);
        }

        public void GetVectorArray(string name, List<Vector4> values)
        {
            values.Clear();
            if (properties.TryGetValue(name, out var v) && v is Vector4[] a) values.AddRange(a);
        }
    }
}
