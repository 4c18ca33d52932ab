using UnityEngine;

namespace LayerControl
{
    /// <summary>
    /// Curtain controller for HMD cameras.
    /// Uses a primitive around the camera with a late-rendered transparent material,
    /// attached to the camera's tracking space.
    /// </summary>
    public class CurtainControllerHMD : CurtainController
    {
        private GameObject curtainObject;
        private Material curtainMaterial;
        private MeshRenderer meshRenderer;
        
        protected override void OnAwake()
        {
            CreateCurtainGameObject();
        }
        
        private void CreateCurtainGameObject()
        {
            // Create a simple cylinder that will contain our curtain material
            curtainObject = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            curtainObject.name = "Curtain_HMD";
            curtainObject.transform.SetParent(transform, false);
            
            // Remove collider
            Destroy(curtainObject.GetComponent<Collider>());
            
            // Find shader for the curtain material
            Shader curtainShader = Shader.Find("Sprites/Default");
            // Shader.Find returns null for shaders that are not included in a build, so a second
            // shader is tried.
            if (curtainShader == null)
            {
                // Fallback to unlit shader
                curtainShader = Shader.Find("Unlit/Color");
            }

            // Create material instance with render queue set for transparency
            curtainMaterial = new Material(curtainShader);
            // A render queue of 5000 puts the curtain after the transparent and overlay queues, so
            // it darkens everything already drawn.
            curtainMaterial.renderQueue = 5000; // Rendered last, after overlays
            // With depth writes off, the curtain does not hide geometry that is drawn after it.
            curtainMaterial.SetInt("_ZWrite", 0);
            // Culling is turned off so the faces show from inside the cylinder. This applies only
            // if the chosen shader reads _Cull; setting it has no effect on shaders without that property.
            curtainMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);

            // Set initial material properties
            curtainMaterial.color = new Color(0, 0, 0, currentAlpha);
            
            // Apply material to renderer
            meshRenderer = curtainObject.GetComponent<MeshRenderer>();
            // The material is assigned with sharedMaterial, so this single material instance is
            // the one recolored and later destroyed.
            meshRenderer.sharedMaterial = curtainMaterial;
            
            // Set layer
            curtainObject.layer = curtainLayer;
            
            // Initially disable
            curtainObject.SetActive(false);
            
            // Initial positioning
            UpdateCurtainTransform();
        }
        
        private void UpdateCurtainTransform()
        {
            if (curtainObject == null) return;
            
            // Size of the curtain around the camera
            float screenSize = 0.5f;
            
            curtainObject.transform.localPosition = Vector3.zero;
            curtainObject.transform.localRotation = Quaternion.identity;
            // The curtain is 0.5 wide. The cylinder primitive is 2 units tall, so a Y scale of
            // 0.25 makes it 0.5 tall, enclosing the camera at the origin.
            curtainObject.transform.localScale = new Vector3(screenSize, screenSize * 0.5f, screenSize);
        }

        public override void SetEnabled(bool enabled)
        {
            isEnabled = enabled;
            if (curtainObject != null)
            {
                // Enabling has no visible effect until alpha is greater than 0, which is why
                // FadeIn's first SetAlpha call is what shows the curtain.
                curtainObject.SetActive(enabled && currentAlpha > 0f);
            }
        }

        public override void SetAlpha(float alpha)
        {
            currentAlpha = Mathf.Clamp01(alpha);
            
            if (curtainMaterial != null)
            {
                curtainMaterial.color = new Color(0, 0, 0, currentAlpha); // Alpha controls visibility
            }
            
            if (curtainObject != null)
            {
                curtainObject.SetActive(isEnabled && currentAlpha > 0f);
            }
            
            DebugLog($"[Curtain HMD] SetAlpha: {currentAlpha}");
        }

        protected override void OnLayerChanged(int newLayer)
        {
            if (curtainObject != null)
            {
                curtainObject.layer = newLayer;
            }
        }

        protected override void OnCameraChanged(Camera camera, Transform parent)
        {
            // Ensure we have a curtain object (in case OnCameraChanged is called multiple times)
            if (curtainObject == null)
            {
                CreateCurtainGameObject();
            }
            
            if (parent != null && curtainObject != null)
            {
                // Attach to trackingSpace so it moves with the camera
                curtainObject.transform.SetParent(parent, false);
                // Reparenting with worldPositionStays false keeps the local values, which are
                // reset here so the curtain stays centered on the new parent.
                UpdateCurtainTransform();
            }
        }
        
        protected override void OnDestroyCallback()
        {
            base.OnDestroyCallback();
            
            // Clean up material and GameObject
            if (curtainMaterial != null)
            {
                Destroy(curtainMaterial);
            }
            if (curtainObject != null)
            {
                Destroy(curtainObject);
            }
        }
    }
}
