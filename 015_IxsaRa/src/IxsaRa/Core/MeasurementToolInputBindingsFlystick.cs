/*
 * Drives the measurement tool from a Flystick. A press of the whole button while the tool is off
 * enables it, clears it and marks that press as an activation, which draws nothing and adds no end
 * point. A press while the tool is on adds a start point if none exists; holding redraws the live
 * segment; releasing adds an end point. Every release starts a 10 second timeout that disables the
 * tool, and any press, or the tool reporting itself disabled through enableEvent, cancels it.
 * Holding P1 or trackpad up suspends all handling; trackpad down clears.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.InputSystem;

namespace IxsaRa.Core
{
    public class MeasurementToolInputBindingsFlystick : MonoBehaviour
    {
        [HideInInspector]
        public InputAdapterBaseClass inputAdapter = null;

        [HideInInspector]
        public MeasurementTool tool;


        /// <summary>
        /// Handle to the running timeout, kept so that StopCoroutine can cancel it later.
        /// </summary>
        private IEnumerator activationTimeOutCoroutine;
        /// <summary>
        /// True from an enabling press until the next press while the tool is enabled; it
        /// suppresses drawing while held and adding an end point on release.
        /// </summary>
        private bool inActivationProcess = false;

        // late init
        void Start()
        {
            // register at enableEvent
            tool.enableEvent.AddListener(OnEnableEvent);
        }

        private void Update()
        {
            if (inputAdapter == null || tool == null)
                return;

            if (!tool.enabled)
                return;

            // While either button is held, no measurement input is handled in that frame.
            if (inputAdapter.GetButtonState((int)FlystickButton.RAW_BUTTON_P1) || inputAdapter.GetButtonState((int)FlystickButton.RAW_BUTTON_TRACKPAD_UP))
                return;

            if (inputAdapter.GetButtonStateDown((int)FlystickButton.RAW_BUTTON_WHOLE))
            {
                // This checks enabledFlag, the tool's own on/off state, which is separate from the
                // component's enabled checked above.
                if (tool.enabledFlag)
                {
                    inActivationProcess = false;

                    // add point
                    if(tool.GetControlPointCount() == 0){

                        // add start point
                        tool.AddControlPoint();
                    }
                }
                else
                {
                    // activation trigger -> process is not done at measurement start
                    inActivationProcess = true;

                    // tool is activated by press
                    tool.Enable(true);

                    // clear tool 
                    tool.Clear();
                }

                // Any press cancels a pending timeout, so the tool is not switched off
                // mid-measurement.
                StopTimeout();
            }

            if (inputAdapter.GetButtonStateDown((int)FlystickButton.RAW_BUTTON_TRACKPAD_DOWN))
            {
                // clear tool 
                tool.Clear();
            }

            if (inputAdapter.GetButtonState((int)FlystickButton.RAW_BUTTON_WHOLE) && !inActivationProcess)
            {
                UpdateLineSegmentVisualization();
            }

            if (inputAdapter.GetButtonStateUp((int)FlystickButton.RAW_BUTTON_WHOLE))
            {
                if (!inActivationProcess)
                {
                    // add end point
                    tool.AddControlPoint();
                }

                // Every release restarts the timeout, including the release that ends the enabling
                // press.
                StartTimeout();
            }
        }

        /// <summary>
        /// Disables the tool once duration seconds pass with no new press.
        /// </summary>
        IEnumerator ActivationTimeOut(float duration = 10f)
        {
            yield return new WaitForSeconds(duration);

            // deactivate tool after timeout
            if (tool.enabledFlag)
            {
                tool.Enable(false);
            }
        }

        private void StopTimeout()
        {
            if (activationTimeOutCoroutine != null)
            {
                StopCoroutine(activationTimeOutCoroutine);
            }
        }

        private void StartTimeout(float duration = 10f)
        {
            // Stopping first keeps at most one timeout running.
            StopTimeout();

            activationTimeOutCoroutine = ActivationTimeOut(duration);
            StartCoroutine(activationTimeOutCoroutine);
        }

        /// <summary>
        /// When the tool is disabled by any other path, the pending timeout is dropped.
        /// </summary>
        private void OnEnableEvent(bool flag)
        {
            // cancel timeout
            if (!flag)
            {
                StopTimeout();
            }
        }

        /// <summary>
        /// The ray comes from this object's position and forward axis. The redraw waits for the ray
        /// update, so it uses the new hit.
        /// </summary>
        private async void UpdateLineSegmentVisualization()
        {
            await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward));

            // tool is updated instantly to update the visualization with the new line segment
            tool.UpdateLineSegmentVisualization();
        }
    }
}
