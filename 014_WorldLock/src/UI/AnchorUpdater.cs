using UnityEngine;
using System;
using System.Threading.Tasks;

namespace WorldLock.UI
{
    /// <summary>
    /// Component for anchor interaction detection and response.
    /// Detects grab/release gestures via AR Foundation or custom system, and updates anchor accordingly.
    /// </summary>
    public class AnchorUpdater : MonoBehaviour
    {
        [Header("Anchor Configuration")]
        [Tooltip("Set this in code or Inspector - the logical ID of the anchor this updater controls")]
        [SerializeField] private Guid anchorId = Guid.Empty; // Logical anchor ID this updater controls
        
        public Guid AnchorId { get => anchorId; set => anchorId = value; }
        
        [Header("Update Configuration")]
        [SerializeField] private bool logInteractions = true;
        [SerializeField] private float positionThreshold = 0.01f; // Minimum meters to trigger update
        [SerializeField] private float rotationThreshold = 0.5f;  // Minimum degrees to trigger update
        
        [Header("Visual Feedback")]
        [SerializeField] private Color normalColor = Color.cyan;
        /// <summary>
        /// Update uses idleColor, not normalColor, for the released state.
        /// </summary>
        [SerializeField] private Color idleColor = Color.cyan;
        [SerializeField] private Color grabbedColor = Color.yellow;
        [SerializeField] private bool autoFindRenderer = true;

        private WorldLockCoordinator _coordinator;
        private Renderer _renderer;
        private Material _material;
        private bool _isBeingManipulated = false;
        /// <summary>
        /// Taken from the coordinator's last known pose when available, because the anchored object
        /// may already have moved by the time the grab event fires.
        /// </summary>
        private Pose _initialPose;        // Starting anchor position when interaction started
        private Pose _lastManipulatedPose; // Last known position during manipulation
        private Color _originalColor;

        private void Awake()
        {
            // Get coordinator reference
            _coordinator = WorldLockCoordinator.Instance ?? FindFirstObjectByType<WorldLockCoordinator>();
            if (_coordinator == null)
            {
                Debug.LogWarning("[AnchorUpdater] No WorldLockCoordinator found. Updater disabled.");
                enabled = false;
                return;
            }

            // Find renderer if needed
            if (autoFindRenderer && _renderer == null)
            {
                _renderer = GetComponent<Renderer>();
                if (_renderer == null)
                {
                    _renderer = GetComponentInChildren<Renderer>();
                }
            }

            if (_renderer)
            {
                // Reading .material creates a per-renderer instance; OnDestroy relies on it being
                // different from sharedMaterial before destroying it.
                _material = _renderer.material;
                _originalColor = _material.color;
            }
        }

        private void Update()
        {
            UpdateVisualFeedback();

            if (_isBeingManipulated)
            {
                // During manipulation, update our cached pose
                _lastManipulatedPose = new Pose(transform.position, transform.rotation);
            }
        }

        private void UpdateVisualFeedback()
        {
            if (_material == null) return;

            Color targetColor = _isBeingManipulated ? grabbedColor : idleColor;
            
            if (_material.color != targetColor)
                _material.color = targetColor;
        }

        /// <summary>
        /// Called when interaction with this anchor starts (to be linked to drag/grab event)
        /// </summary>
        public void OnInteractionStarted()
        {
            _isBeingManipulated = true;
            
            // Use the coordinator to mark this anchor as being manipulated
            if (_coordinator != null && anchorId != Guid.Empty)
            {
                // Marks the anchor as manipulated before reading its record, so the stored pose
                // taken below is the one from before the drag.
                _coordinator.SetAnchorManipulated(anchorId, true);
                
                // The anchor moves with our object during interaction, so we need to get
                // the original anchor pose from the coordinator's record
                var record = _coordinator.GetAnchorRecord(anchorId);
                if (record != null)
                {
                    // Store the original anchor pose before movement began
                    _initialPose = new Pose(record.lastKnownWorldPose.position, record.lastKnownWorldPose.rotation);
                }
                else
                {
                    // Fallback to current position if we couldn't get the record
                    _initialPose = new Pose(transform.position, transform.rotation);
                }
            }
            else
            {
                // Fallback to current position if coordinator not available
                _initialPose = new Pose(transform.position, transform.rotation);
            }
            
            _lastManipulatedPose = new Pose(transform.position, transform.rotation);
            
            if (logInteractions)
            {
                Debug.Log($"[AnchorUpdater] Anchor {anchorId} interaction started. Initial anchor pose: {_initialPose.position}");
            }
        }

        /// <summary>
        /// Called when interaction with this anchor ends (to be linked to drag/release event)
        /// </summary>
        public void OnInteractionEnded()
        {
            // Ignores a release without a matching start, so duplicate end events do nothing.
            if (!_isBeingManipulated)
                return;
                
            _isBeingManipulated = false;
            
            // Use the coordinator to mark this anchor as no longer being manipulated
            if (_coordinator != null && anchorId != Guid.Empty)
            {
                _coordinator.SetAnchorManipulated(anchorId, false);
            }
            
            // Check if the cached pose has moved beyond the threshold from the original anchor pose
            Pose lastKnownPose = _lastManipulatedPose;
            
            // Compare with threshold to see if update is actually needed
            if (Vector3.Distance(lastKnownPose.position, _initialPose.position) > positionThreshold ||
                Quaternion.Angle(lastKnownPose.rotation, _initialPose.rotation) > rotationThreshold)
            {
                if (logInteractions)
                {
                    Debug.Log($"[AnchorUpdater] Anchor {anchorId} moved from {_initialPose.position} to {lastKnownPose.position}, updating anchor");
                }
                
                // Update the anchor with the new pose
                if (_coordinator != null && anchorId != Guid.Empty)
                {
                    // Use the last known manipulated position
                    UpdateAnchorPositionAsync(lastKnownPose.position, lastKnownPose.rotation);
                }
            }
            else
            {
                if (logInteractions)
                {
                    Debug.Log($"[AnchorUpdater] Anchor {anchorId} released without significant movement: {_initialPose.position} -> {lastKnownPose.position}");
                }
            }
        }

        /// <summary>
        /// Alternative method to detect and handle drag end without relying on external events
        /// </summary>
        public async void UpdateAnchorPosition()
        {
            if (_coordinator != null && anchorId != Guid.Empty)
            {
                // Applies the current transform with no threshold check.
                await UpdateAnchorPositionAsync(transform.position, transform.rotation);
            }
        }

        /// <summary>
        /// Called to delete this anchor (to be linked to delete button press)
        /// </summary>
        public async void DeleteAnchor()
        {
            if (_coordinator != null && anchorId != Guid.Empty)
            {
                // A failed delete is not logged here.
                bool success = await _coordinator.DeleteAnchorAsync(anchorId);
                if (success)
                {
                    if (logInteractions)
                    {
                        Debug.Log($"[AnchorUpdater] Deleted anchor {anchorId}");
                    }
                }
            }
        }
        
        /// <summary>
        /// Assigns this updater to control a specific anchor (alternative method for initialization)
        /// </summary>
        public void Initialize(Guid anchorLogicalId)
        {
            // Sets only the id; the visual state and any manipulation in progress are unchanged.
            anchorId = anchorLogicalId;
            if (logInteractions)
            {
                Debug.Log($"[AnchorUpdater] Initialized with anchor ID {anchorId}");
            }
        }
        
        /// <summary>
        /// Sets the renderer to use for visual feedback
        /// </summary>
        public void SetRenderer(Renderer renderer)
        {
            _renderer = renderer;
            if (_renderer)
            {
                // Creates a new material instance, and any previous instance is not destroyed
                // here.
                _material = _renderer.material;
                _originalColor = _material.color;
            }
        }

        /// <summary>
        /// Handles the actual anchor update process
        /// </summary>
        private async Task UpdateAnchorPositionAsync(Vector3 position, Quaternion rotation)
        {
            // Catches everything because callers here either do not await this task or await it
            // from async void, where a thrown exception would not be observed.
            try
            {
                bool success = await _coordinator.MoveAnchorAsync(anchorId, position, rotation);
                if (success)
                {
                    if (logInteractions)
                    {
                        Debug.Log($"[AnchorUpdater] Successfully updated anchor {anchorId} position to {position}");
                    }
                }
                else
                {
                    Debug.LogWarning($"[AnchorUpdater] Failed to update anchor {anchorId} position");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AnchorUpdater] Error updating anchor {anchorId} position: {ex.Message}");
            }
        }

        /// <summary>
        /// Check if this object is currently being manipulated
        /// </summary>
        public bool IsBeingManipulated => _isBeingManipulated;

        /// <summary>
        /// Returns the anchor ID this updater controls
        /// </summary>
        public Guid GetAnchorId() => anchorId;
        
        #region Cleanup
        private void OnDestroy()
        {
            // Cleanup material if we created it
            if (_material != null)
            {
                // Destroys only an instance distinct from the shared asset, so the project
                // material is never destroyed.
                if (_material != _renderer?.sharedMaterial)
                {
                    DestroyImmediate(_material);
                }
            }
        }
        #endregion
    }
}
