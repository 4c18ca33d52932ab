using UnityEngine;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace IxsaRa.Core
{
    /// <summary>
    /// A single touch drives measuring; multi-touch is ignored entirely.
    /// </summary>
    public class MeasurementToolInputBindingsMobiles : MonoBehaviour
    {
        [HideInInspector]
        public MeasurementTool tool;

        [HideInInspector]
        public Camera mainCamera = null;

        private bool interactionBlockedByUIElementIntersection;

        void Start()
        {
            if (tool == null)
                return;

            ApplicationManager.instance.uiElementIntersectedEvent.AddListener(OnUIElementIntersectedEvent);
        }

        private void Update()
        {
            if (tool == null)
                return;

            if (!tool.enabled)
                return;

            if (Touch.activeTouches.Count == 1)
            {
                Touch touch = Touch.activeTouches[0];

                if (touch.phase == UnityEngine.InputSystem.TouchPhase.Began)
                {
                    // Touch start starts the measurement
                    tool.Enable(true);
                } else if (touch.phase == UnityEngine.InputSystem.TouchPhase.Ended)
                {
                    // Touch release stops the measurement
                    tool.Enable(false);
                }

                // While a touch is over a UI element, no points are added, but the tool still
                // enables or disables and the preview still updates.
                if (!interactionBlockedByUIElementIntersection)
                {
                    if (touch.phase == UnityEngine.InputSystem.TouchPhase.Began && !tool.ActiveMeasurement())
                    {
                        UpdateRayPointerAndAddPoint(touch);
                    }

                    // we also add the control point on release 
                    if (touch.phase == UnityEngine.InputSystem.TouchPhase.Ended)
                    {
                        UpdateRayPointerAndAddPoint(touch);
                    }
                }

                // The preview is skipped on Ended because that frame's committed point already
                // redrew the line.
                if (touch.phase != UnityEngine.InputSystem.TouchPhase.Ended)
                {
                    UpdateRayPointerAndLineSegmentVisualization(touch);
                }
            }
        }

        private void OnUIElementIntersectedEvent(bool flag)
        {
            interactionBlockedByUIElementIntersection = flag;
        }

        void UpdateRayPointerAndAddPoint(Touch _touch)
        {
            // Update point on line with touch pos
            tool.RayUpdate(mainCamera.ScreenPointToRay(_touch.screenPosition));

            // Add Control Point
            tool.AddControlPoint();

            // tool is updated instantly to update the visualization with the new line segment
            tool.UpdateLineSegmentVisualization();
        }

        private async void UpdateRayPointerAndLineSegmentVisualization(Touch _touch)
        {
            await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(_touch.screenPosition));

            // tool is updated instantly to update the visualization with the new line segment
            tool.UpdateLineSegmentVisualization();
        }
    }
}
