// Stand-in for UnityEngine.QualitySettings (Unity engine): the project's colour space (linear unless the host sets it).
namespace UnityEngine
{
    public static partial class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }
}
