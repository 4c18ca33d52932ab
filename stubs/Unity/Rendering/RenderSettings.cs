// Stand-in for UnityEngine.RenderSettings (Unity engine): skybox, ambient and fog values held; nothing is lit or rendered.
namespace UnityEngine
{
    public static partial class RenderSettings
    {
        public static Material skybox { get; set; }

        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static Rendering.DefaultReflectionMode defaultReflectionMode { get; set; } = Rendering.DefaultReflectionMode.Skybox;
        public static Color ambientLight { get; set; } = Color.white;
        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientSkyColor { get; set; } = Color.white;
        public static Color ambientEquatorColor { get; set; } = Color.white;
        public static Color ambientGroundColor { get; set; } = Color.white;
        public static float reflectionIntensity { get; set; } = 1f;
    }
}
