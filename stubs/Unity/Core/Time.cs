// Stand-in for UnityEngine.Time (Unity engine): the clock advanced by Player.Step.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float fixedTime => time;
        public static float timeSinceLevelLoad => time;
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = Mathf.Min(dt, maximumDeltaTime) * timeScale;
            time += deltaTime;
        }

        internal static void ResetClock()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = 0;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
