// Stand-in for Unity.Mathematics.math (Unity Mathematics package): the one function the project calls.
namespace Unity.Mathematics
{
    public static class math
    {
        public static float abs(float x) => System.Math.Abs(x);
    }
}
