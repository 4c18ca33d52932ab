using UnityEngine;
using UnityEngine.InputSystem;

namespace IxsaRa.Core
{
    /// <summary>
    /// Left mouse press starts a measurement, release commits a point, and C clears.
    /// </summary>
    public class MeasurementToolInputBindingsDesktop : MonoBehaviour
    {
        [HideInInspector]
        public MeasurementTool tool;

        //FeedbackView
        [HideInInspector]
        public GameObject feedbackRayOrigin = null;

        [HideInInspector]
        public Camera mainCamera = null;

        private InputAction enableAction;
        private InputAction clearAction;
        private InputAction mouseScreenSpacePosAction;

        private void Awake()
        {
            enableAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseButtonLeft");
            clearAction = ApplicationManager.instance.ixsaraIA.FindAction("ClearKey");
            mouseScreenSpacePosAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");
        }

        // Input binding that needs to be updated per frame directly
        // and is not registered at some event
        private void Update()
        {
            if (tool == null)
                return;

            if (!tool.enabled)
                return;

            // Enable runs before adding points so the ray is live when the first point is picked.
            if (enableAction.WasPressedThisFrame())
            {
                tool.Enable(true);
            }

            if (enableAction.WasReleasedThisFrame())
            {
                tool.Enable(false);
            }

            if (clearAction.WasPressedThisFrame())
            {
                tool.Clear();
            }

            // A press only adds the start point; later presses extend from the previous release
            // point, so each release commits one vertex.
            if (enableAction.WasPressedThisFrame() && !tool.ActiveMeasurement())
            {
                UpdateRayPointerAndAddPoint();
            }

            // we also add the control point on release 
            if (enableAction.WasReleasedThisFrame() )
            {
                UpdateRayPointerAndAddPoint();
            }

            if (enableAction.IsPressed())
            {
                UpdateLineSegmentVisualization();
            }
        }

        /// <summary>
        /// Uses the synchronous ray update so the committed point matches this frame's mouse
        /// position.
        /// </summary>
        void UpdateRayPointerAndAddPoint()
        {
            // Update point on line with mouse pos
            if (feedbackRayOrigin != null)
            {
                tool.RayUpdate(mainCamera.ScreenPointToRay((Vector3)mouseScreenSpacePosAction.ReadValue<Vector2>()), null, feedbackRayOrigin.transform.position);
            }
            else
            {
                tool.RayUpdate(mainCamera.ScreenPointToRay((Vector3)mouseScreenSpacePosAction.ReadValue<Vector2>()));
            }

            // Add Control Point
            tool.AddControlPoint();

            // tool is updated instantly to update the visualization with the new line segment
            tool.UpdateLineSegmentVisualization();
        }

        /// <summary>
        /// async void means exceptions are not observed and several calls may overlap across
        /// frames.
        /// </summary>
        private async void UpdateLineSegmentVisualization()
        {
            // Update point on line with mouse pos
            if (feedbackRayOrigin != null)
            {
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay((Vector3)mouseScreenSpacePosAction.ReadValue<Vector2>()), null, feedbackRayOrigin.transform.position);
            }
            else
            {
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay((Vector3)mouseScreenSpacePosAction.ReadValue<Vector2>()));
            }

            // tool is updated instantly to update the visualization with the new line segment
            tool.UpdateLineSegmentVisualization();
        }
    }
}
