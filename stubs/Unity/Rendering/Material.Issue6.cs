// Stand-in for UnityEngine.Material's further values (Unity engine), members used by 005: integers, matrices, matrix/colour arrays and buffers held in the material.
using System.Linq;

namespace UnityEngine
{
    public partial class Material
    {
        public void SetInteger(string name, int value) => properties[name] = value;
        public void SetMatrix(string name, Matrix4x4 value) => properties[name] = value;
        public void SetMatrixArray(string name, Matrix4x4[] values) => properties[name] = (Matrix4x4[])values.Clone();
        public Matrix4x4[] GetMatrixArray(string name) => properties.TryGetValue(name, out var v) ? v as Matrix4x4[] : null;

        /// <summary>Colours are kept as a vector array, as Unity does.</summary>
        public void SetColorArray(string name, Color[] values) => properties[name] = values.Select(c => (Vector4)c).ToArray();

        public void SetBuffer(string name, ComputeBuffer value) => properties[name] = value;
        public void SetBuffer(string name, GraphicsBuffer value) => properties[name] = value;
    }
}
