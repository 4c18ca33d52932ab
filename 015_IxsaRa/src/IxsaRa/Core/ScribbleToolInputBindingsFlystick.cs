/*
 * Drives scribbling with a Flystick using an activation step and an idle timeout. A first Button0
 * press only enables the tool, and each later press clears the old stroke and draws a new one
 * while held. Ten seconds after Button0 is released the tool is disabled, unless Button0 is
 * pressed again. Button1 clears, holding Button2 or Button3 pauses all handling, and the ray
 * follows the device's forward axis every frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.InputSystem;

namespace IxsaRa.Core
{
    public class ScribbleToolInputBindingsFlystick : MonoBehaviour
    {
        [HideInInspector]
        public InputAdapterBaseClass inputAdapter;
        [HideInInspector]
        public ScribbleTool tool;

        /// <summary>
        /// Holds the running timeout so it can be stopped; StartTimeout stops any previous one
        /// first, so at most one runs.
        /// </summary>
        IEnumerator activationTimeOutCoroutine;
        /// <summary>
        /// True from the press that enabled the tool until the next Button0 press, which keeps that
        /// first hold from drawing.
        /// </summary>
        bool inActivationProcess;

        void Start()
        {
            tool.enableEvent.AddListener(OnEnableEvent);
        }

        void Update()
        {
            if (inputAdapter == null || tool == null || tool.enabled == false)
                return;

            if (inputAdapter.GetButtonState((int)InputAdapterBaseClass.ButtonNames.Button2) || inputAdapter.GetButtonState((int)InputAdapterBaseClass.ButtonNames.Button3))
                return;

            if (inputAdapter.GetButtonStateDown((int)InputAdapterBaseClass.ButtonNames.Button0))
            {
                // handle clearing
                if (tool.enabledFlag)
                {
                    // if already enabled, it's clearing
                    inActivationProcess = false;
                    tool.Clear();
                } else
                {
                    // else start activation process
                    inActivationProcess = true;
                    tool.Enable(true);
                }

                // Any Button0 press cancels a pending disable, so the 10 second countdown restarts
                // only on the next release.
                StopTimeout();  // in case there is a timeout running
            }
                
            if (inputAdapter.GetButtonStateDown((int)InputAdapterBaseClass.ButtonNames.Button1))
                tool.Clear();

            UpdateRay();

            if (!inActivationProcess)
            {
                if (inputAdapter.GetButtonState((int)InputAdapterBaseClass.ButtonNames.Button0))
                    AddPoint();
            }


            if (inputAdapter.GetButtonStateUp((int)InputAdapterBaseClass.ButtonNames.Button0))
            {
                // end of adding points, start timeout
                StartTimeout();
            }
        }

        IEnumerator ActivationTimeOut(float duration = 10.0f)
        {
            yield return new WaitForSeconds(duration);

            if (tool.enabledFlag)
                tool.Enable(false);
        }

        private void StopTimeout()
        {
            if (activationTimeOutCoroutine != null)
                StopCoroutine(activationTimeOutCoroutine);
        }

        private void StartTimeout(float duration = 10.0f)
        {
            StopTimeout();

            activationTimeOutCoroutine = ActivationTimeOut(duration);
            StartCoroutine(activationTimeOutCoroutine);
        }

        private void OnEnableEvent(bool flag)
        {
            // If the tool is disabled by any path, the pending timeout is dropped so it cannot
            // fire later.
            if (!flag)
                StopTimeout();
        }

        private async void AddPoint()
        {
            float zOffset = 0.0f;

            await tool.AsyncRayUpdate(new Ray(transform.position + transform.forward * zOffset * transform.lossyScale.x, transform.forward));
            tool.AddPoint();
        }

        private async void UpdateRay()
        {
            float zOffset = 0.0f;

            await tool.AsyncRayUpdate(new Ray(transform.position + transform.forward * zOffset * transform.lossyScale.x, transform.forward));
        }
    }
}
