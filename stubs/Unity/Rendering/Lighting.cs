// Stand-in for UnityEngine lights and reflection probes and the rendering enums of their settings (Unity engine): values held; nothing is lit or rendered.
namespace UnityEngine
{
    /// <summary>
    /// Unity also has area light types, which this enum leaves out.
    /// </summary>
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public LightShadows shadows = LightShadows.None;
        public Rendering.LightShadowResolution shadowResolution = Rendering.LightShadowResolution.FromQualitySettings;
        public float range = 10f;
        public float spotAngle = 30f;
        public float shadowBias = 0.05f;
        public float shadowNearPlane = 0.2f;
        public int cullingMask = -1;
    }

    public class ReflectionProbe : Behaviour
    {
        public Rendering.ReflectionProbeMode mode = Rendering.ReflectionProbeMode.Baked;
        public Rendering.ReflectionProbeRefreshMode refreshMode = Rendering.ReflectionProbeRefreshMode.OnAwake;
        public bool renderDynamicObjects;
        public Vector3 size = new Vector3(10, 10, 10);
        public int cullingMask = -1;
        public int renderCount { get; private set; }

        /// <summary>Nothing is rendered; the stand-in counts the requests.</summary>
        public int RenderProbe() => ++renderCount;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum ReflectionProbeMode { Baked = 0, Realtime = 1, Custom = 2 }
    public enum ReflectionProbeRefreshMode { OnAwake = 0, EveryFrame = 1, ViaScripting = 2 }
}
