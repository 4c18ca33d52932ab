// Stand-in for UnityEngine.Material (Unity engine), members used by 007: main texture and float arrays held in the material.
namespace UnityEngine
{
    public partial class Material
    {
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public float[] GetFloatArray(string name) => properties.TryGetValue(name, out var v) ? v as float[] : null;
    }
}
