// Stand-in for UnityEngine.QualitySettings (Unity engine): the project's colour space (linear) and the lighting values set on it (held).
namespace UnityEngine
{
    public static partial class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Linear;

        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; } = 1;
    }
}
