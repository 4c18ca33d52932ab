using UnityEngine;
using UnityEngine.UI;

namespace LayerControl
{
    /// <summary>
    /// Curtain controller for standard cameras (non-HMD).
    /// Uses a screen-space overlay canvas with a full-screen black image.
    /// </summary>
    public class CurtainControllerFallback : CurtainController
    {
        private GameObject canvasObject;
        private Canvas canvas;
        private Image curtainImage;
        
        protected override void OnAwake()
        {
            CreateCurtainGameObject();
        }
        
        private void CreateCurtainGameObject()
        {
            // Create a Canvas for screen-space overlay
            canvasObject = new GameObject("Curtain_Fallback_Canvas");
            // OnAwake runs before SetCamera, so the parent is normally still null here and the
            // canvas starts at the scene root.
            if (parentTransform != null)
            {
                canvasObject.transform.SetParent(parentTransform, false);
            }
            
            // Add Canvas component
            canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order keeps the curtain above other overlay canvases with lower
            // sorting orders.
            canvas.sortingOrder = 1000; // Ensure it renders on top
            
            // Add CanvasScaler for consistent sizing
            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            
            // Create the curtain image as a child
            var imageObject = new GameObject("Curtain_Image");
            imageObject.transform.SetParent(canvasObject.transform, false);
            
            // Add Image component
            curtainImage = imageObject.AddComponent<Image>();
            curtainImage.color = new Color(0, 0, 0, currentAlpha);
            curtainImage.raycastTarget = false; // Don't block input
            
            // Set up RectTransform to cover the entire canvas
            var rectTransform = curtainImage.rectTransform;
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            // With anchors stretched to the full canvas and zero offsets, the image covers the
            // whole screen at any resolution.
            rectTransform.sizeDelta = Vector2.zero;
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            
            // Set layer if custom layer is specified
            if (curtainLayer > 0)
            {
                canvasObject.layer = curtainLayer;
                imageObject.layer = curtainLayer;
            }
        }
        
        private void EnsureCanvasExists()
        {
            if (canvasObject == null)
            {
                CreateCurtainGameObject();
                // Canvases created again later start hidden, and the caller's
                // UpdateCanvasVisibility then decides whether they show.
                canvasObject.SetActive(false);
            }
        }

        public override void SetEnabled(bool enabled)
        {
            isEnabled = enabled;
            EnsureCanvasExists();
            UpdateCanvasVisibility();
        }

        public override void SetAlpha(float alpha)
        {
            currentAlpha = Mathf.Clamp01(alpha);
            EnsureCanvasExists();
            
            curtainImage.color = new Color(0, 0, 0, currentAlpha);
            
            UpdateCanvasVisibility();
            DebugLog($"[Curtain Fallback Canvas] SetAlpha: {currentAlpha}, Active: {canvasObject.activeInHierarchy}, Enabled: {isEnabled}");
        }
        
        private void UpdateCanvasVisibility()
        {
            if (canvasObject != null)
            {
                // A zero alpha deactivates the canvas even while the curtain is enabled, so no
                // empty overlay remains drawn.
                bool shouldBeActive = isEnabled && currentAlpha > 0f;
                // Canvas renders at the very end, after all other geometry
                canvasObject.SetActive(shouldBeActive);
            }
        }

        protected override void OnLayerChanged(int newLayer)
        {
            // Out-of-range layers are ignored, but the base class has already stored them in
            // curtainLayer.
            if (newLayer >= 0 && newLayer <= 31) // Valid layer range
            {
                curtainLayer = newLayer;
                EnsureCanvasExists();
                canvasObject.layer = newLayer;
                
                if (curtainImage != null)
                {
                    curtainImage.gameObject.layer = newLayer;
                }
            }
        }

        protected override void OnCameraChanged(Camera camera, Transform parent)
        {
            // A null camera or parent changes nothing. The base class fields have already been
            // assigned by then, though.
            if (camera == null || parent == null) return;
            
            targetCamera = camera;
            parentTransform = parent;
            
            EnsureCanvasExists();
            // Attach canvas to trackingSpace so it moves with the camera
            canvasObject.transform.SetParent(parent, false);
        }
        
        protected override void OnDestroyCallback()
        {
            base.OnDestroyCallback();
            
            // Clean up GameObject
            if (canvasObject != null)
            {
                Object.Destroy(canvasObject);
            }
        }
    }
}
