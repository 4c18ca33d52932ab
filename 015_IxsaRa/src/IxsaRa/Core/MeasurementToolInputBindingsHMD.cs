/*
 * Maps an HMD controller's trigger, read through GetValue(0) and compared with GetValueLF(0), and
 * its X button to the measurement tool. Crossing 0.2 upward enables the tool and crossing it
 * downward disables it. Crossing 0.8 upward adds a start point when no measurement runs, and
 * crossing it downward adds an end point when one does. From 0.2 to below 0.8 only the ray moves;
 * at 0.8 or more the live segment is also redrawn. Pressing X disables the tool, and holding X
 * blocks everything else.
 */
using UnityEngine;
using IxsaRa.InputSystem;

namespace IxsaRa.Core
{
    public class MeasurementToolInputBindingsHMD : MonoBehaviour
    {
        [HideInInspector]
        public InputAdapterBaseClass inputAdapter = null;

        [HideInInspector]
        public MeasurementTool tool;

        private void Update()
        {
            if(inputAdapter == null)
                return;

            // tool is read here without a null check, so it must be assigned whenever inputAdapter
            // is.
            if (!tool.enabled)
                return;

            if(inputAdapter.GetButtonStateDown((int)HMDControllerButton.RAW_BUTTON_X))
            {
                tool.Enable(false);
            }

            // Holding X stops all trigger handling for that frame.
            if(inputAdapter.GetButtonState((int)HMDControllerButton.RAW_BUTTON_X))
                return;

            // Each pair of reads detects a threshold crossing. For example, GetValue(0) 0.85 with
            // GetValueLF(0) 0.5 crosses both 0.2 and 0.8, so in one frame it enables the tool and
            // adds the start point.
            if (inputAdapter.GetValue(0) >= 0.2f && inputAdapter.GetValueLF(0) < 0.2f)
            {
                tool.Enable(true);
            }

            if (inputAdapter.GetValue(0) < 0.2f && inputAdapter.GetValueLF(0) >= 0.2f)
            {
                tool.Enable(false);
            }

            if (inputAdapter.GetValue(0) >= 0.8f && inputAdapter.GetValueLF(0) < 0.8f && !tool.ActiveMeasurement())
            {
                UpdateRayPointerAndAddPoint();
            }

            // we also add the control point on release 
            if (inputAdapter.GetValue(0) < 0.8f && inputAdapter.GetValueLF(0) >= 0.8f && tool.ActiveMeasurement())
            {
                UpdateRayPointerAndAddPoint();
            }

            // At 0.8 or more the live segment follows the ray; between 0.2 and 0.8 only the
            // pointer ray moves.
            if (inputAdapter.GetValue(0) >= 0.2f)
            {
                if (inputAdapter.GetValue(0) >= 0.8f)
                {
                    UpdateRayPointerAndLineSegmentVisualization();

                }
                else
                {
                    UpdateRayPointer();
                }
            }
        }

        private async void UpdateRayPointer()
        {
            await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward));
        }

        private async void UpdateRayPointerAndLineSegmentVisualization()
        {
            await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward));

            // tool is updated instantly to update the visualization with the new line segment
            tool.UpdateLineSegmentVisualization();
        }

        void UpdateRayPointerAndAddPoint()
        {
            // The synchronous RayUpdate refreshes the hit before AddControlPoint reads it, so the
            // point lands where the controller currently points.
            tool.RayUpdate(new Ray(transform.position, transform.forward));

            // Add Control Point
            tool.AddControlPoint();

            // tool is updated instantly to update the visualization with the new line segment
            tool.UpdateLineSegmentVisualization();
        }
    }
}
