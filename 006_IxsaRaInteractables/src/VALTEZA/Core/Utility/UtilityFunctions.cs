using UnityEngine;

namespace VALTEZA.Core.Utility
{
    public static class UtilityFunctions
    {
        /// <summary>
        /// True when a and b differ by at most epsilon.
        /// </summary>
        public static bool Equals(float a, float b, float epsilon)
        {
            return Mathf.Abs(a - b) <= epsilon;
        }
    }
}
