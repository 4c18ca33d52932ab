// Stand-in for UnityEngine.Camera (Unity engine), members used by 007/019: pixel size from Screen, mono view (no XR device), camera listing.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class Camera
    {
        public enum StereoscopicEye { Left = 0, Right = 1 }

        public Matrix4x4 GetStereoProjectionMatrix(StereoscopicEye eye) => projectionMatrix;
        public Matrix4x4 GetStereoViewMatrix(StereoscopicEye eye) => worldToCameraMatrix;

        // Fills cameras with the enabled cameras of the scene; throws when the array is too small, like Unity.
        public static int GetAllCameras(Camera[] cameras)
        {
            var all = Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
            if (all.Length > cameras.Length) throw new ArgumentException("Camera array is too small");
            Array.Copy(all, cameras, all.Length);
            return all.Length;
        }
    }
}
