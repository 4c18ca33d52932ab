using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace LayerControl
{
    /// <summary>
    /// Abstract base class for camera fade/curtain effects.
    /// Provides common fade functionality for different camera types.
    /// </summary>
    public abstract class CurtainController : SingletonController<CurtainController>
    {
        [SerializeField] protected float fadeSpeed = 2f;
        [SerializeField] protected int curtainLayer = 31;
        
        protected float currentAlpha = 0f;
        protected bool isEnabled = false;
        protected Camera targetCamera;
        protected Transform parentTransform;
        
        private CancellationTokenSource fadeCancellationTokenSource;

        public float FadeSpeed
        {
            get => fadeSpeed;
            set => fadeSpeed = value;
        }

        /// <summary>
        /// Gets whether the curtain is enabled
        /// </summary>
        public virtual bool IsEnabled() => isEnabled;
        
        /// <summary>
        /// Gets the current alpha value
        /// </summary>
        public virtual float GetAlpha() => currentAlpha;
        
        /// <summary>
        /// Gets the current curtain layer
        /// </summary>
        public virtual int GetLayer() => curtainLayer;
        
        /// <summary>
        /// Sets the curtain layer and optionally includes it on the specified camera
        /// </summary>
        public virtual void SetLayer(int layer, Camera includeOnCamera = null)
        {
            curtainLayer = layer;
            if (includeOnCamera != null)
            {
                // Layer must be 0 to 31, since a shift count of 32 or more wraps around in C# and
                // sets the wrong bit.
                includeOnCamera.cullingMask |= (1 << layer);
            }
            OnLayerChanged(layer);
        }

        /// <summary>
        /// Sets the camera and parent for positioning the curtain
        /// </summary>
        public virtual void SetCamera(Camera camera, Transform parent)
        {
            targetCamera = camera;
            parentTransform = parent;
            OnCameraChanged(camera, parent);
        }
        
        /// <summary>
        /// Enable or disable the curtain effect
        /// </summary>
        public abstract void SetEnabled(bool enabled);
        
        /// <summary>
        /// Set the curtain opacity immediately (0 = transparent, 1 = opaque)
        /// </summary>
        public abstract void SetAlpha(float alpha);
        
        /// <summary>
        /// Called when the curtain layer changes
        /// </summary>
        protected abstract void OnLayerChanged(int newLayer);
        
        /// <summary>
        /// Called when the camera or parent transform is set
        /// </summary>
        protected abstract void OnCameraChanged(Camera camera, Transform parent);

        /// <summary>
        /// Fade in the curtain (increase alpha from current to 1)
        /// </summary>
        /// <param name="fadeTime">Time in seconds for the fade. If 0 or negative, uses fadeSpeed</param>
        /// <param name="targetAlpha">Target alpha value (0 = transparent, 1 = opaque)</param>
        public async Task FadeIn(float fadeTime = -1, float targetAlpha = 1)
        {
            // Cancel any existing fade
            fadeCancellationTokenSource?.Cancel();
            // Each new fade replaces the token, so an earlier FadeIn or FadeOut stops at its next
            // check and only the latest one keeps changing alpha.
            fadeCancellationTokenSource?.Dispose();
            fadeCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = fadeCancellationTokenSource.Token;

            SetEnabled(true);
            
            // Calculate speed based on fadeTime parameter
            var speed = fadeTime > 0 ? 1f / fadeTime : fadeSpeed;
            
            try
            {
                // If alpha already equals or exceeds the target, no frames run and alpha is set
                // straight to the target. A lower target therefore snaps down instead of fading.
                while (currentAlpha < targetAlpha)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // The step uses unscaled time so fades still run while Time.timeScale is 0.
                    // For example, with speed 2 at 72 frames per second each frame moves alpha by
                    // about 0.028, so a full fade takes 0.5 seconds.
                    currentAlpha = Mathf.MoveTowards(currentAlpha, targetAlpha, speed * Time.unscaledDeltaTime);
                    SetAlpha(currentAlpha);
                    
                    // Task.Yield resumes through Unity's synchronization context, which on the
                    // main thread usually means the next frame, so the loop advances once per
                    // frame.
                    await Task.Yield();
                }
                
                SetAlpha(targetAlpha);
            }
            catch (System.OperationCanceledException)
            {
                // Fade was cancelled, this is normal
                DebugLog($"[CurtainController] FadeIn cancelled at alpha {currentAlpha}");
            }
        }

        /// <summary>
        /// Fade out the curtain (decrease alpha from current to 0)  
        /// </summary>
        /// <param name="fadeTime">Time in seconds for the fade. If 0 or negative, uses fadeSpeed</param>
        public async Task FadeOut(float fadeTime = -1)
        {
            // Cancel any existing fade
            fadeCancellationTokenSource?.Cancel();
            fadeCancellationTokenSource?.Dispose();
            fadeCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = fadeCancellationTokenSource.Token;

            // Calculate speed based on fadeTime parameter  
            var speed = fadeTime > 0 ? 1f / fadeTime : fadeSpeed;
            
            try
            {
                while (currentAlpha > 0f)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    currentAlpha = Mathf.MoveTowards(currentAlpha, 0f, speed * Time.unscaledDeltaTime);
                    SetAlpha(currentAlpha);
                    
                    await Task.Yield();
                }
                
                // The curtain is disabled only after a completed fade-out. A cancelled fade leaves
                // isEnabled as it was.
                SetAlpha(0f);
                SetEnabled(false);
            }
            catch (System.OperationCanceledException)
            {
                // Fade was cancelled, this is normal
                DebugLog($"[CurtainController] FadeOut cancelled at alpha {currentAlpha}");
            }
        }
        
        /// <summary>
        /// Cancelling here stops any pending fade loop from calling SetAlpha on destroyed objects.
        /// </summary>
        protected override void OnDestroyCallback()
        {
            fadeCancellationTokenSource?.Cancel();
            fadeCancellationTokenSource?.Dispose();
            fadeCancellationTokenSource = null;
        }
    }
}
