/*
 * Defines a rectangular projection surface centred on this transform in its local xy plane, and
 * derives its four corners from screenSize. Start and every later change of screenSize, detected
 * in Update by comparison with the last applied size, recompute the corners and raise
 * screenPropertiesAppliedEvent. The corners are also drawn as an editor gizmo.
 */
using UnityEngine;
using UnityEngine.Events;

namespace IxsaRa.ViewingSetupModule
{
    public class ProjectionScreen : MonoBehaviour
    {
        public Vector2 screenSize = new Vector2(3f, 2f);
        public bool drawGizmoFlag = true;

        public Vector3 topLeftCorner;
        public Vector3 topRightCorner;
        public Vector3 bottomRightCorner;
        public Vector3 bottomLeftCorner;

        public UnityEvent screenPropertiesAppliedEvent = new UnityEvent();

        /// <summary>
        /// The last size used for the corners; a mismatch with screenSize triggers a recompute, so
        /// setting screenSize from another component is enough to apply it.
        /// </summary>
        private Vector2 appliedScreenSize;

        private void Start()
        {
            UpdateScreenProperties();
            screenPropertiesAppliedEvent.Invoke();
        }

        void Update()
        {
            if (screenSize != appliedScreenSize)
            {
                UpdateScreenProperties();
                screenPropertiesAppliedEvent.Invoke();
            }
        }

        void OnDrawGizmos()
        {
            if (drawGizmoFlag)
            {
                Gizmos.color = Color.red;
                Gizmos.DrawLine(transform.TransformPoint(bottomLeftCorner), transform.TransformPoint(topLeftCorner));
                Gizmos.DrawLine(transform.TransformPoint(topLeftCorner), transform.TransformPoint(topRightCorner));
                Gizmos.DrawLine(transform.TransformPoint(topRightCorner), transform.TransformPoint(bottomRightCorner));
                Gizmos.DrawLine(transform.TransformPoint(bottomRightCorner), transform.TransformPoint(bottomLeftCorner));
            }
        }

        /// <summary>
        /// Example: for a 3 × 2 screen, the top-left corner is (-1.5, 1, 0) and the bottom-right
        /// corner is (1.5, -1, 0).
        /// </summary>
        private void UpdateScreenProperties()
        {
            topLeftCorner = new Vector3(-screenSize.x * 0.5f, screenSize.y * 0.5f, 0);
            topRightCorner = new Vector3(screenSize.x * 0.5f, screenSize.y * 0.5f, 0);
            bottomRightCorner = new Vector3(screenSize.x * 0.5f, -screenSize.y * 0.5f, 0);
            bottomLeftCorner = new Vector3(-screenSize.x * 0.5f, -screenSize.y * 0.5f, 0);
            appliedScreenSize = screenSize;
        }
    }
}
