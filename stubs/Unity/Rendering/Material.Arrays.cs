// Stand-in for UnityEngine.Material (Unity engine): the List overloads of the float/vector array properties, kept as values.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material
    {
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
