/*
 * Draws three colored axis lines and a center sphere under a child root object, and moves that
 * root to the coordinator's world reference pose every frame unless an interaction is in progress.
 * When an interaction ends, this object's own transform is compared with its pose at the start. A
 * move over 1 cm or 0.5° is pushed to the coordinator as the new world reference. Visibility is
 * driven by the root's active state. Size changes rebuild the whole visual tree, and inspector
 * edits during play mode are applied to the live objects.
 */
using UnityEngine;

namespace WorldLock.UI
{
    /// <summary>
    /// Component for visualizing the World Reference in AR space.
    /// Creates visual indicators showing the world reference position and orientation.
    /// </summary>
    public class WorldReferenceVisualizer : MonoBehaviour
    {
        /// <summary>
        /// These values are read only while the visuals are built; later changes take effect
        /// through `UpdateParameters` or, in play mode, `OnValidate`.
        /// </summary>
        [Header("Configuration")]
        [SerializeField] private bool _isVisible = true;
        [SerializeField] private float axisLength = 0.2f;
        [SerializeField] private float axisWidth = 0.02f;
        /// <summary>
        /// This is the uniform scale of the center sphere, so 0.06 gives a sphere 6 cm across.
        /// </summary>
        [SerializeField] private float centerSize = 0.06f;

        [Header("Colors")]
        [SerializeField] private Color forwardColor = Color.blue;
        [SerializeField] private Color rightColor = Color.red;
        [SerializeField] private Color upColor = Color.green;
        [SerializeField] private Color centerColor = Color.yellow;

        /// <summary>
        /// It is resolved once in `Awake`; when none is found the component disables itself and
        /// never builds visuals.
        /// </summary>
        private WorldLockCoordinator _coordinator;
        /// <summary>
        /// All axis lines and the sphere are children of this object, so activating, moving or
        /// destroying it affects them all together.
        /// </summary>
        private GameObject _visualRoot;
        /// <summary>
        /// While this is true, `Update` stops snapping the root to the world reference, so a drag
        /// is not overwritten each frame.
        /// </summary>
        private bool _isBeingManipulated = false;
        /// <summary>
        /// This holds the transform pose captured when an interaction starts, which is the baseline
        /// for the movement threshold on release.
        /// </summary>
        private Pose _lastAppliedPose;

        // Visual elements
        private LineRenderer _forwardLine;
        private LineRenderer _rightLine;
        private LineRenderer _upLine;
        private GameObject _centerSphere;

        public bool isVisible => _isVisible;

        private void Awake()
        {
            // The singleton instance is preferred, and a scene search is the fallback.
            _coordinator = WorldLockCoordinator.Instance ?? FindFirstObjectByType<WorldLockCoordinator>();
            if (_coordinator == null)
            {
                Debug.LogWarning("[WorldReferenceVisualizer] No WorldLockCoordinator found. Visualizer disabled.");
                enabled = false;
                return;
            }

            // The visuals are built only after a coordinator is found, so a disabled instance
            // keeps a null root and the visibility methods do nothing.
            CreateVisualElements();
        }

        private void Update()
        {
            if (!_isBeingManipulated)
            {
                UpdateVisualization();
            }
        }

        private void CreateVisualElements()
        {
            // Create root object
            _visualRoot = new GameObject("WorldReferenceVisualization");
            // Passing false keeps an identity local pose. `UpdateVisualization` later overrides
            // the world pose anyway.
            _visualRoot.transform.SetParent(transform, false);

            // Create forward axis (Blue - Z)
            _forwardLine = CreateAxisLine("Forward", Vector3.forward, forwardColor);
            
            // Create right axis (Red - X)
            _rightLine = CreateAxisLine("Right", Vector3.right, rightColor);
            
            // Create up axis (Green - Y)
            _upLine = CreateAxisLine("Up", Vector3.up, upColor);

            // Create center sphere for orientation reference
            _centerSphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _centerSphere.name = "ReferenceCenter";
            _centerSphere.transform.SetParent(_visualRoot.transform, false);
            // For example, with `centerSize` 0.06 the sphere's local scale is (0.06, 0.06, 0.06).
            _centerSphere.transform.localScale = Vector3.one * centerSize;

            // Apply center material to center sphere
            var sphereRenderer = _centerSphere.GetComponent<Renderer>();
            if (sphereRenderer != null)
            {
                // Each build creates new materials for the sphere and each line, tinted with the
                // configured colors.
                sphereRenderer.material = new Material(Shader.Find("Sprites/Default"));
                sphereRenderer.material.color = centerColor;
            }

            // Remove the collider from the visual center sphere if it has one
            var collider = _centerSphere.GetComponent<Collider>();
            if (collider != null)
            {
                // With the collider removed, the marker sphere takes no part in physics or
                // raycasts.
                DestroyImmediate(collider);
            }

            // This reapplies `_isVisible` to a freshly built root, so a rebuild keeps a hidden
            // state hidden.
            UpdateVisibility();
        }

        /// <summary>
        /// Only the root's active state changes and `_isVisible` is left alone, so a later
        /// `SetVisible`, rebuild or `OnValidate` restores the stored flag.
        /// </summary>
        public void EnableVisualization(bool flag)
        {
            if (_visualRoot != null)
                _visualRoot.SetActive(flag);
        }

        private LineRenderer CreateAxisLine(string name, Vector3 direction, Color color)
        {
            GameObject axisObj = new GameObject("Axis_" + name);
            // Parenting to `_visualRoot` requires that the root was created first, as
            // `CreateVisualElements` does.
            axisObj.transform.SetParent(_visualRoot.transform, false);

            LineRenderer lr = axisObj.AddComponent<LineRenderer>();
            
            // Create material for the line
            Material lineMaterial = new Material(Shader.Find("Sprites/Default"));
            lineMaterial.color = color;
            lr.material = lineMaterial;
            
            // Set line properties
            lr.startWidth = lr.endWidth = axisWidth;
            lr.positionCount = 2;
            // Local coordinates let the lines follow the root's pose without updating their points
            // each frame.
            lr.useWorldSpace = false; // Local space relative to the object

            // Set positions
            lr.SetPosition(0, Vector3.zero); // Origin
            // For example, with `axisLength` 0.2 the forward line ends at local (0, 0, 0.2).
            lr.SetPosition(1, direction * axisLength); // End point along axis

            return lr;
        }

        private void UpdateVisualization()
        {
            // A missing coordinator, a null world reference or an unbuilt root all skip the sync.
            if (_coordinator?.WorldReference == null || _visualRoot == null)
                return;

            // Keep visual root synchronized with world reference
            _visualRoot.transform.position = _coordinator.WorldReference.position;
            _visualRoot.transform.rotation = _coordinator.WorldReference.rotation;
        }

        private void UpdateVisibility()
        {
            if (_visualRoot != null)
            {
                // This changes only the root's active state and leaves the stored flag unchanged.
                _visualRoot.SetActive(_isVisible);
            }
        }

        public void SetVisible(bool visible)
        {
            _isVisible = visible;
            UpdateVisibility();
        }

        public void ToggleVisibility()
        {
            SetVisible(!_isVisible);
        }

        public void UpdateParameters(float newAxisLength, float newAxisWidth, float newCenterSize)
        {
            axisLength = newAxisLength;
            axisWidth = newAxisWidth;
            centerSize = newCenterSize;

            // Rebuild existing visual elements
            if (_visualRoot != null)
            {
                // Destroying the root removes every child at once, and the rebuild replaces the
                // line and sphere fields with new objects at the new sizes.
                DestroyImmediate(_visualRoot);
                CreateVisualElements();
            }
        }

        // Methods to be called by interaction systems
        public void OnInteractionStarted()
        {
            _isBeingManipulated = true;
            // The baseline is this component's transform, not the visual root, because the root is
            // driven by the world reference.
            _lastAppliedPose = new Pose(transform.position, transform.rotation);
            Debug.Log($"[WorldReferenceVisualizer] Interaction started at {transform.position}");
        }

        public void OnInteractionEnded()
        {
            // A release without a matching start is ignored.
            if (!_isBeingManipulated)
                return;
                
            _isBeingManipulated = false;
            
            Pose newPose = new Pose(transform.position, transform.rotation);
            
            // Compare with a small threshold to see if update is actually needed
            float positionThreshold = 0.01f; // 1 cm
            // These limits are fixed here rather than serialized. A release after moving 0.8 cm
            // and turning 0.3° sends nothing, while a 1.5 cm move does.
            float rotationThreshold = 0.5f;  // 0.5 degrees
            
            if (Vector3.Distance(newPose.position, _lastAppliedPose.position) > positionThreshold ||
                Quaternion.Angle(newPose.rotation, _lastAppliedPose.rotation) > rotationThreshold)
            {
                Debug.Log($"[WorldReferenceVisualizer] Interaction ended at {newPose.position}, applying to world reference");
                
                // Update the world reference
                if (_coordinator != null)
                {
                    _coordinator.SetWorldReference(newPose.position, newPose.rotation);
                    // The baseline advances only when a pose is sent to the coordinator.
                    _lastAppliedPose = newPose;
                }
            }
            else
            {
                Debug.Log($"[WorldReferenceVisualizer] Released without significant movement, no update needed");
            }
            
            // After this, the immediate resync places the root at the updated reference in the
            // same frame.
            transform.localScale = Vector3.one; // Reset any scaling that might have occurred
            
            // Update the visualization immediately to ensure it stays aligned
            UpdateVisualization();
        }

        public void OnHoverStarted()
        {
            // Hover events only log and change no state.
            Debug.Log("[WorldReferenceVisualizer] Hover started");
        }

        public void OnHoverEnded()
        {
            Debug.Log("[WorldReferenceVisualizer] Hover ended");
        }

        #region Editor Support
        private void OnValidate()
        {
            // Inspector edits are pushed to live objects only in play mode after the root exists;
            // otherwise the new values wait for the next build.
            if (Application.isPlaying && _visualRoot != null)
            {
                UpdateVisibility();
                
                // Update line widths if they exist
                if (_forwardLine != null) _forwardLine.startWidth = _forwardLine.endWidth = axisWidth;
                if (_rightLine != null) _rightLine.startWidth = _rightLine.endWidth = axisWidth;
                if (_upLine != null) _upLine.startWidth = _upLine.endWidth = axisWidth;
                
                // Update sphere scale if it exists
                if (_centerSphere != null) _centerSphere.transform.localScale = Vector3.one * centerSize;
                
                // Update colors if renderers exist
                if (_forwardLine != null && _forwardLine.material != null) _forwardLine.material.color = forwardColor;
                if (_rightLine != null && _rightLine.material != null) _rightLine.material.color = rightColor;
                if (_upLine != null && _upLine.material != null) _upLine.material.color = upColor;
                if (_centerSphere != null)
                {
                    Renderer sphereRenderer = _centerSphere.GetComponent<Renderer>();
                    // The sphere's color is set through its renderer, because unlike the lines it
                    // keeps no `LineRenderer` reference.
                    if (sphereRenderer != null) sphereRenderer.material.color = centerColor;
                }
            }
        }
        #endregion
    }
}
