// Stand-in for UnityEngine.Random (Unity engine): random numbers with Unity's range rules.
namespace UnityEngine
{
    public static partial class Random
    {
        static readonly System.Random rng = new System.Random();

        static float Value01() { lock (rng) return (float)rng.NextDouble(); }

        // Float range includes both ends.
        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * Value01();

        // Int range excludes the maximum; an empty range returns the minimum.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (rng) return rng.Next(minInclusive, maxExclusive);
        }

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax,
            float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            Color c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, Value01()), Mathf.Lerp(saturationMin, saturationMax, Value01()),
                Mathf.Lerp(valueMin, valueMax, Value01()));
            c.a = Mathf.Lerp(alphaMin, alphaMax, Value01());
            return c;
        }
    }
}
