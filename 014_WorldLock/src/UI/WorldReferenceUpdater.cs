using UnityEngine;

namespace WorldLock.UI
{
    /// <summary>
    /// Component to handle world reference updates based on UI interactions.
    /// Detects grab/release gestures via AR Foundation or custom system and updates world reference accordingly.
    /// </summary>
    public class WorldReferenceUpdater : MonoBehaviour
    {
        [Header("Update Configuration")]
        [SerializeField] private bool logInteractions = true;
        [SerializeField] private float positionThreshold = 0.01f; // Minimum meters to trigger update
        [SerializeField] private float rotationThreshold = 0.5f;  // Minimum degrees to trigger update

        private WorldLockCoordinator _coordinator;
        private bool _isBeingManipulated = false;
        private Pose _lastAppliedPose;

        private void Awake()
        {
            // Get coordinator reference
            _coordinator = WorldLockCoordinator.Instance ?? FindFirstObjectByType<WorldLockCoordinator>();
            if (_coordinator == null)
            {
                Debug.LogWarning("[WorldReferenceUpdater] No WorldLockCoordinator found. Updater disabled.");
                enabled = false;
                return;
            }
        }

        private void Update()
        {
            // While idle the transform follows the coordinator; while dragging, user input owns
            // it.
            if (!_isBeingManipulated)
            {
                // Keep our transform in sync with the coordinator's world reference
                if (_coordinator?.WorldReference != null)
                {
                    transform.position = _coordinator.WorldReference.position;
                    transform.rotation = _coordinator.WorldReference.rotation;
                }
            }
        }

        /// <summary>
        /// Called when interaction with this object starts (to be linked to drag/grab event)
        /// </summary>
        public void OnInteractionStarted()
        {
            _isBeingManipulated = true;
            // The drag baseline is the current transform, which Update has been keeping at the
            // world reference.
            _lastAppliedPose = new Pose(transform.position, transform.rotation);
            
            if (logInteractions)
            {
                Debug.Log($"[WorldReferenceUpdater] Interaction started at {transform.position}");
            }
        }

        /// <summary>
        /// Called when interaction with this object ends (to be linked to drag/release event)
        /// </summary>
        public void OnInteractionEnded()
        {
            // Ignores a release without a matching start, so duplicate end events do nothing.
            if (!_isBeingManipulated)
                return;
                
            _isBeingManipulated = false;
            
            Pose newPose = new Pose(transform.position, transform.rotation);
            
            // Compare with threshold to see if update is actually needed
            if (Vector3.Distance(newPose.position, _lastAppliedPose.position) > positionThreshold ||
                Quaternion.Angle(newPose.rotation, _lastAppliedPose.rotation) > rotationThreshold)
            {
                if (logInteractions)
                {
                    Debug.Log($"[WorldReferenceUpdater] Interaction ended at {newPose.position}, applying to world reference");
                }
                
                // Update the world reference
                if (_coordinator != null)
                {
                    _coordinator.SetWorldReference(newPose.position, newPose.rotation);
                    // The baseline advances only when the coordinator actually received the pose.
                    _lastAppliedPose = newPose;
                }
            }
            else
            {
                if (logInteractions)
                {
                    Debug.Log($"[WorldReferenceUpdater] Released without significant movement, no update needed");
                }
            }
            
            // Resets scale even when nothing was applied, since only position and rotation are
            // passed on.
            transform.localScale = Vector3.one; // Reset any scaling that might have occurred
        }

        /// <summary>
        /// Alternative method to detect and handle drag end without relying on external event
        /// </summary>
        public void UpdateWorldReference()
        {
            // Applies the current transform with no threshold check.
            if (_coordinator != null)
            {
                Pose newPose = new Pose(transform.position, transform.rotation);
                _coordinator.SetWorldReference(newPose.position, newPose.rotation);
                _lastAppliedPose = newPose;
                
                if (logInteractions)
                {
                    Debug.Log($"[WorldReferenceUpdater] Manual world reference update applied: {newPose.position}");
                }
            }
        }

        /// <summary>
        /// Check if this object is currently being manipulated
        /// </summary>
        public bool IsBeingManipulated => _isBeingManipulated;

        /// <summary>
        /// Get the last applied pose (useful for comparisons)
        /// </summary>
        public Pose LastAppliedPose => _lastAppliedPose;
    }
}
