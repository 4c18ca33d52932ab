/*
 * Drives a RayPointerTool from a flystick's first button, casting the ray along this object's
 * forward axis. If the tool is inactive, a press only activates it; a press while it is already
 * active starts the action. A release stops the action and arms a 10 second coroutine that
 * deactivates the tool unless another press comes first. Start subscribes to the tool's
 * enableEvent so that a deactivation from any source cancels the pending timeout, which means tool
 * must be assigned before Start runs.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using IxsaRa.InputSystem;


namespace IxsaRa.Core
{
    /// <summary>
    /// Handles flystick input bindings for the RayPointerTool flystick target.
    /// </summary>
    public class RayPointerToolInputBindingsFlystick : MonoBehaviour
    {
        [HideInInspector]
        public InputAdapterBaseClass inputAdapter;
        [HideInInspector]
        public RayPointerTool tool;

        /// <summary>
        /// Holds the running timeout so that a press, a new release or a deactivation can stop it;
        /// only one timeout is tracked at a time.
        /// </summary>
        private IEnumerator activationTimeOutCoroutine = null;

        private void Start()
        {
            tool.enableEvent.AddListener(OnEnableEvent);
        }

        // Update is called once per frame
        void Update()
        {

            if(inputAdapter == null || tool == null)
                return;
            
            if(!tool.enabled)
                return;

            // While button 2 or 3 is held the tool gets no updates at all, not even a ray refresh.
            if(   inputAdapter.GetButtonState(InputAdapter.ButtonId.BUTTON_INPUT_2)
               || inputAdapter.GetButtonState(InputAdapter.ButtonId.BUTTON_INPUT_3))
                return;

            // Marks a frame in which the press only woke the tool, so that the same press does not
            // also start an action.
            bool availabilityJustEnabled = false;

            if(inputAdapter.GetButtonStateDown(0))
            {
                if(!tool.enabledFlag)
                {
                    availabilityJustEnabled = true;
                    tool.Enable(true);
                }
                
                StopTimeout();
            }

            // Example: the tool is inactive and the button is pressed, so Enable(true) runs, the
            // flag is set and this frame only updates the ray; the next press starts the action.
            if(!availabilityJustEnabled && inputAdapter.GetButtonStateDown(0))
                StartStopAction(true);
            else
                UpdateRay();

            if(inputAdapter.GetButtonStateUp(0))
            {
                StartStopAction(false);
                StartTimeout(10.0f);
            }
        }

        /// <summary>
        /// Waits the given seconds, then deactivates the tool only if it is still active at that
        /// moment.
        /// </summary>
        private IEnumerator ActivationTimeOut(float duration = 10.0f)
        {
            yield return new WaitForSeconds(duration);
            if(tool.enabledFlag)
                tool.Enable(false);
        }

        private void StopTimeout()
        {
            if(activationTimeOutCoroutine != null)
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
            if(!flag)
                StopTimeout();
        }

        private async Task UpdateRay()
        {
            // While an action runs the ray is not cast again; only its visualization is refreshed.
            if(!tool.actionFlag)
                await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward), null, null);
            else
                tool.UpdateRayVisualization();
        }

        private async Task StartStopAction(bool flag)
        {
            // Refreshing the ray first means that starting or stopping uses the current hit.
            await UpdateRay();
            tool.StartStopAction(flag);
        }

    }
}
