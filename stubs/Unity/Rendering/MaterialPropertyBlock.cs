// Stand-in for UnityEngine.MaterialPropertyBlock (Unity engine): holds the values set on it.
using System.Collections.Generic;

namespace UnityEngine
{
    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetBuffer(string name, GraphicsBuffer value) => values[name] = value;
        public void SetBuffer(string name, ComputeBuffer value) => values[name] = value;

        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Matrix4x4 GetMatrix(string name) => values.TryGetValue(name, out var v) && v is Matrix4x4 m ? m : Matrix4x4.identity;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
    }
}
