using UnityEngine;

namespace LayerControl
{
    /// <summary>
    /// Singleton controller for managing loading panel UI.
    /// Handles prefab instantiation, camera setup, and layer configuration.
    /// </summary>
    public class LoadingScreenController : SingletonController<LoadingScreenController>
    {
        [Header("Loading Panel")]
        [SerializeField]
        private GameObject loadingPanelPrefab;

        [SerializeField]
        private LayerMask loadingPanelLayer = 1 << 30; // Layer 30 by default
        
        private GameObject panelInstance;
        private LoadingPanelController panel;
        private Camera targetCamera;

        protected override void OnAwake()
        {
            // Find main camera if not set
            if (targetCamera == null)
            {
                // Camera.main is only read once at Awake, so later cameras must be passed in
                // through SetCamera.
                targetCamera = Camera.main;
            }
        }

        /// <summary>
        /// Sets the target camera for rendering the loading panel
        /// </summary>
        /// <param name="camera">Camera to use for rendering</param>
        public void SetCamera(Camera camera)
        {
            targetCamera = camera;
        }

        /// <summary>
        /// Sets the loading panel prefab to use
        /// </summary>
        /// <param name="prefab">Loading panel prefab</param>
        public void SetLoadingPrefab(GameObject prefab)
        {
            loadingPanelPrefab = prefab;
        }

        /// <summary>
        /// Shows the loading panel with initial values
        /// </summary>
        /// <param name="title">Panel title text</param>
        /// <param name="step">Current step text</param>
        /// <param name="progress">Progress 0-1</param>
        public void ShowLoadingPanel(string title = "Loading...", string step = "Starting...", float progress = 0f)
        {
            // Repeated calls during one session return early and keep the existing panel, so the
            // title and values passed in are ignored.
            if (panelInstance != null)
            {
                return; // Already showing
            }

            if (loadingPanelPrefab == null)
            {
                Debug.LogWarning("[LoadingScreenController] No loading panel prefab assigned");
                return;
            }

            // Instantiate at the scene root
            panelInstance = Instantiate(loadingPanelPrefab);
            panelInstance.name = "LoadingPanel (Runtime)";
            // Instantiating without a parent already puts the object at the root; this also clears
            // any parent left over from the prefab.
            panelInstance.transform.SetParent(null, false);

            // Configure layer
            int layerIndex = GetFirstLayerFromMask(loadingPanelLayer);
            if (layerIndex >= 0)
            {
                SetLayerRecursively(panelInstance, layerIndex);

                // Add to camera culling mask
                if (targetCamera != null)
                {
                    // The layer is added to the culling mask but never removed when the panel is
                    // hidden.
                    targetCamera.cullingMask |= (1 << layerIndex);
                }
            }

            // Get panel controller
            panel = panelInstance.GetComponentInChildren<LoadingPanelController>();

            // Snap panel in front of the gaze
            var followGaze = panelInstance.GetComponentInChildren<FollowGaze>();
            // The panel is snapped in front of the gaze before the first frame, so it does not
            // start at the prefab's position and drift into view.
            followGaze?.SnapToTarget();
            
            // Set initial values
            panel?.SetAll(title, step, progress);
        }

        /// <summary>
        /// Updates the loading panel with new values
        /// </summary>
        /// <param name="title">New title text (null to keep current)</param>
        /// <param name="step">New step text (null to keep current)</param>
        /// <param name="progress01">New progress value (null to keep current)</param>
        public void UpdateLoading(string title = null, string step = null, float? progress01 = null)
        {
            // Updates made before the panel is shown, or after it is hidden, are dropped without
            // any warning.
            if (panel == null)
            {
                return;
            }

            if (title != null)
            {
                panel.SetTitle(title);
            }

            if (step != null)
            {
                panel.SetStep(step);
            }

            if (progress01.HasValue)
            {
                panel.SetProgress(progress01.Value);
            }
        }

        /// <summary>
        /// Hides and destroys the loading panel
        /// </summary>
        public void HideLoadingPanel()
        {
            if (panelInstance != null)
            {
                // Destroy takes effect at the end of the frame, but clearing the references lets
                // ShowLoadingPanel create a fresh panel right away.
                Destroy(panelInstance);
                panelInstance = null;
                panel = null;
            }
        }

        /// <summary>
        /// Snaps the loading panel to look at the camera's forward direction
        /// </summary>
        public void SnapLoadingPanel()
        {
            DebugLog("[LoadingScreen] Snap panel to gaze");
            if (panelInstance != null)
            {
                var followGaze = panelInstance.GetComponentInChildren<FollowGaze>();
                followGaze?.SnapToTarget();
            }
        }

        /// <summary>
        /// Gets the first layer index from a LayerMask
        /// </summary>
        private static int GetFirstLayerFromMask(LayerMask mask)
        {
            int maskValue = mask.value;

            if (maskValue == 0)
            {
                return -1; // No layers
            }

            // If it is not a power of two, multiple layers are set,
            // return the lowest set bit
            if ((maskValue & (maskValue - 1)) != 0)
            {
                for (int i = 0; i < 32; i++)
                {
                    if ((maskValue & (1 << i)) != 0)
                    {
                        return i;
                    }
                }
            }

            // Exactly one layer bit is set, find its index
            for (int i = 0; i < 32; i++)
            {
                // Layer 31 gives a negative mask value, 1 << 31, and it still matches here because
                // the comparison is exact on the int.
                if (1 << i == maskValue)
                {
                    return i;
                }
            }

            return -1; // Unable to find
        }

        /// <summary>
        /// Recursively sets layer for GameObject and all children
        /// </summary>
        private static void SetLayerRecursively(GameObject go, int layer)
        {
            go.layer = layer;
            // Iterating a Transform goes over direct children only, so the method recurses to
            // cover the whole hierarchy.
            foreach (Transform child in go.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }
    }
}
