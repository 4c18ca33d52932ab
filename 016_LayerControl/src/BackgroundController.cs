using UnityEngine;

namespace LayerControl
{
    /// <summary>
    /// Owns what the screen cameras show behind the content: clear flags, background colour and
    /// skybox for every active camera that renders to the screen. Passthrough clears to transparent
    /// black and, when switched off, restores the flags and colour last set.
    /// </summary>
    public class BackgroundController : SingletonController<BackgroundController>
    {
        private CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        private Color backgroundColor = Color.black;
        private bool passthrough;

        protected override void OnAwake()
        {
        }

        public void SetClearFlags(CameraClearFlags flags)
        {
            clearFlags = flags;
            if (!passthrough)
                foreach (var cam in ScreenCameras()) cam.clearFlags = flags;
        }

        public void SetBackgroundColor(Color color)
        {
            backgroundColor = color;
            if (!passthrough)
                foreach (var cam in ScreenCameras()) cam.backgroundColor = color;
        }

        public void SetSkyboxMaterial(Material material)
        {
            RenderSettings.skybox = material;
        }

        public void EnablePassthrough(bool flag)
        {
            passthrough = flag;
            foreach (var cam in ScreenCameras())
            {
                cam.clearFlags = flag ? CameraClearFlags.SolidColor : clearFlags;
                cam.backgroundColor = flag ? new Color(0f, 0f, 0f, 0f) : backgroundColor;
            }
        }

        private static System.Collections.Generic.IEnumerable<Camera> ScreenCameras()
        {
            foreach (var cam in Camera.allCameras)
                if (cam.targetTexture == null) yield return cam;
        }
    }
}
