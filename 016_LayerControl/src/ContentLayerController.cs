using System.Collections.Generic;
using UnityEngine;

namespace LayerControl
{
    /// <summary>
    /// Hides the scene content while a loading screen is shown: the content layers are taken out of
    /// the camera's culling mask and put back afterwards.
    /// </summary>
    public class ContentLayerController : SingletonController<ContentLayerController>
    {
        [SerializeField] private LayerMask contentLayers = ~0;
        [SerializeField] private Camera targetCamera;

        private bool contentHidden = false;
        private int hiddenLayers = 0;

        protected override void OnAwake()
        {
            if (targetCamera == null)
            {
                targetCamera = Camera.main;
            }
        }

        public void HideContent()
        {
            if (contentHidden || targetCamera == null)
            {
                return;
            }

            // Only the layers that were visible are remembered, so ShowContent restores the mask as it was.
            hiddenLayers = targetCamera.cullingMask & contentLayers.value;
            targetCamera.cullingMask &= ~contentLayers.value;
            contentHidden = true;
            DebugLog("[ContentLayerController] Content hidden");
        }

        public void ShowContent()
        {
            if (!contentHidden || targetCamera == null)
            {
                return;
            }

            targetCamera.cullingMask |= hiddenLayers;
            contentHidden = false;
            DebugLog("[ContentLayerController] Content shown");
        }
    }
}
