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

        public bool IsContentHidden => contentHidden;

        protected override void OnAwake()
        {
            if (targetCamera == null)
            {
                targetCamera = Camera.main;
            }
        }

        public void SetCamera(Camera camera)
        {
            targetCamera = camera;
        }

        public void HideContent()
        {
            if (contentHidden || targetCamera == null)
            {
                return;
            }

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

            targetCamera.cullingMask |= contentLayers.value;
            contentHidden = false;
            DebugLog("[ContentLayerController] Content shown");
        }
    }
}
