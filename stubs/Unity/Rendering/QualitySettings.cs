// Stand-in for UnityEngine.QualitySettings (Unity engine): the project's colour space (linear).
namespace UnityEngine
{
    public static partial class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }
}
