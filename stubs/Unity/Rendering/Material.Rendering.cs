// Stand-in for UnityEngine.Material's further properties (Unity engine): vectors, textures, matrices, arrays, buffers, keywords and tags kept as values.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Material
    {
        // Keywords and tags live in the property table too, so the copy constructor copies them.
        const string KeywordPrefix = "\u0001keyword:";
        const string TagPrefix = "\u0001tag:";

        public bool enableInstancing;

        public void SetVector(string name, Vector4 value) => properties[name] = value;
        public Vector4 GetVector(string name) => properties.TryGetValue(name, out var v) ? (v is Vector4 x ? x : v is Color c ? (Vector4)c : default(Vector4)) : default(Vector4);

        public void SetInteger(string name, int value) => properties[name] = value;

        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out var v) ? v as Texture : null;

        public void SetMatrix(string name, Matrix4x4 value) => properties[name] = value;
        public Matrix4x4 GetMatrix(string name) => properties.TryGetValue(name, out var v) && v is Matrix4x4 m ? m : Matrix4x4.identity;

        public void SetMatrixArray(string name, Matrix4x4[] values) => properties[name] = (Matrix4x4[])values.Clone();
        public Matrix4x4[] GetMatrixArray(string name) => properties.TryGetValue(name, out var v) && v is Matrix4x4[] a ? (Matrix4x4[])a.Clone() : null;

        public void SetVectorArray(string name, Vector4[] values) => properties[name] = (Vector4[])values.Clone();
        public Vector4[] GetVectorArray(string name) => properties.TryGetValue(name, out var v) && v is Vector4[] a ? (Vector4[])a.Clone() : null;

        /// <summary>Colours are kept as a vector array, as Unity does.</summary>
        public void SetColorArray(string name, Color[] values) => properties[name] = values.Select(c => (Vector4)c).ToArray();

        public void SetFloatArray(string name, float[] values) => properties[name] = (float[])values.Clone();

        public void SetBuffer(string name, ComputeBuffer value) => properties[name] = value;
        public void SetBuffer(string name, GraphicsBuffer value) => properties[name] = value;

        public void EnableKeyword(string keyword) => properties[KeywordPrefix + keyword] = true;
        public void DisableKeyword(string keyword) => properties.Remove(KeywordPrefix + keyword);
        public bool IsKeywordEnabled(string keyword) => properties.ContainsKey(KeywordPrefix + keyword);

        public void SetOverrideTag(string tag, string value) => properties[TagPrefix + tag] = value;
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") =>
            properties.TryGetValue(TagPrefix + tag, out var v) && v is string s ? s : defaultValue;
    }
}
