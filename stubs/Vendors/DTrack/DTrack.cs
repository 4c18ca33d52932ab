// Stand-in for the A.R.T. DTrack Unity plug-in and the DTrackSDK parts the project names: receiver components hold their settings
// (no tracker is reached); the SDK interfaces and rotation conversion are plain math.
using System;
using UnityEngine;

namespace DTrack
{
    public class DTrack : MonoBehaviour
    {
        public int listenPort = 5000;
    }

    public class DTrackReceiver6Dof : MonoBehaviour
    {
        public int bodyId;
    }
}

namespace DTrackSDK.Interfaces
{
    public interface IDTrackLocation { float[] Loc { get; } }
    public interface IDTrackRotation { float[,] Rot { get; } }
}

namespace DTrackSDK.Util
{
    public static class Convert
    {
        /// <summary>3x3 rotation matrix (row-major, [row,col]) to quaternion {w, x, y, z}.</summary>
        public static float[] Rot2Quat(float[,] r)
        {
            float w, x, y, z;
            float trace = r[0, 0] + r[1, 1] + r[2, 2];
            if (trace > 0)
            {
                float s = (float)Math.Sqrt(trace + 1.0) * 2f;
                w = 0.25f * s; x = (r[2, 1] - r[1, 2]) / s; y = (r[0, 2] - r[2, 0]) / s; z = (r[1, 0] - r[0, 1]) / s;
            }
            else if (r[0, 0] > r[1, 1] && r[0, 0] > r[2, 2])
            {
                float s = (float)Math.Sqrt(1.0 + r[0, 0] - r[1, 1] - r[2, 2]) * 2f;
                w = (r[2, 1] - r[1, 2]) / s; x = 0.25f * s; y = (r[0, 1] + r[1, 0]) / s; z = (r[0, 2] + r[2, 0]) / s;
            }
            else if (r[1, 1] > r[2, 2])
            {
                float s = (float)Math.Sqrt(1.0 + r[1, 1] - r[0, 0] - r[2, 2]) * 2f;
                w = (r[0, 2] - r[2, 0]) / s; x = (r[0, 1] + r[1, 0]) / s; y = 0.25f * s; z = (r[1, 2] + r[2, 1]) / s;
            }
            else
            {
                float s = (float)Math.Sqrt(1.0 + r[2, 2] - r[0, 0] - r[1, 1]) * 2f;
                w = (r[1, 0] - r[0, 1]) / s; x = (r[0, 2] + r[2, 0]) / s; y = (r[1, 2] + r[2, 1]) / s; z = 0.25f * s;
            }
            return new[] { w, x, y, z };
        }
    }
}
