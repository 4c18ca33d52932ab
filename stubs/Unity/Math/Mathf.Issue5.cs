// Stand-in for UnityEngine.Mathf (Unity engine), members used by navigation and viewing: plain float math.
namespace UnityEngine
{
    public static partial class Mathf
    {
        public static float Tan(float f) => (float)System.Math.Tan(f);
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
        public static float DeltaAngle(float current, float target) { float d = Repeat(target - current, 360f); if (d > 180f) d -= 360f; return d; }
    }
}
