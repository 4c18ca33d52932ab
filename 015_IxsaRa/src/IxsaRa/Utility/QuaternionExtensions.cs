/*
 * Quaternion helpers for rotation differences. Diff returns to × inverse(from), and Add applies a
 * difference on the left, so from.Add(to.Diff(from)) equals to.
 */
using UnityEngine;

namespace IxsaRa.Utility
{
    public static class QuaternionExtensions
    {
        public static Quaternion Diff(this Quaternion to, Quaternion from)
        {
            return to * Quaternion.Inverse(from);
        }

        public static Quaternion Add(this Quaternion start, Quaternion diff)
        {
            return diff * start;
        }
    }
}
