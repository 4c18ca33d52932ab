using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxsaRa.Portals
{
    /// <summary>
    /// A portal view as a scene places it: a camera at position/rotation/scale with its field of view, near
    /// plane, render-texture size and the layers it sees, and the planes (displays) that show its picture.
    /// </summary>
    [Serializable]
    public class PortalConfig
    {
        public string name;
        public Vector3 position;
        public Vector3 rotation;
        public Vector3 scale = Vector3.one;
        public float fov = 60f;
        public float nearPlane = 0.3f;
        public int renderTextureWidth = 1024;
        public int renderTextureHeight = 1024;
        public List<string> enabledLayers = new List<string>();
        public List<PlaneConfig> planes = new List<PlaneConfig>();

        [Serializable]
        public class PlaneConfig
        {
            public string name;
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale = Vector3.one;
        }
    }
}
