/*
 * Drives a SceneSelectionTool from a flystick, casting the ray along this object's forward axis.
 * Pressing button 0 while the tool is inactive only activates it, a later press starts the action,
 * and a release stops the action and arms a 10 second deactivation timeout. Button 1 turns the
 * tool off completely. The bindings also place the menu in front of the flystick whenever the tool
 * reports that it opened. Start subscribes to enableEvent and menuOpenEvent, so tool must be
 * assigned before Start runs.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using IxsaRa.InputSystem;


namespace IxsaRa.Core
{
    /// <summary>
    /// Handles flystick input bindings for the SceneSelectionTool flystick target.
    /// </summary>
    public class SceneSelectionToolInputBindingsFlystick : MonoBehaviour
    {
        /// <summary>
        /// Menu size relative to this object's world scale, before the tool's own internal factor
        /// is applied.
        /// </summary>
        float menuSize = 0.5f;

        [HideInInspector]
        public InputAdapterBaseClass inputAdapter;
        [HideInInspector]
        public SceneSelectionTool tool;

        /// <summary>
        /// Holds the one running timeout so that a press, a new release or a deactivation can stop
        /// it.
        /// </summary>
        private IEnumerator activationTimeOutCoroutine = null;

        private void Start()
        {
            tool.enableEvent.AddListener(OnEnableEvent);
            tool.menuOpenEvent.AddListener(OnMenuOpenEvent);
        }

        // Update is called once per frame
        void Update()
        {

            if(inputAdapter == null || tool == null)
                return;
            
            if(!tool.enabled)
                return;

            // While button 2 or 3 is held the tool gets no updates, and button 1 is not read
            // either.
            if(   inputAdapter.GetButtonState(InputAdapter.ButtonId.BUTTON_INPUT_2)
               || inputAdapter.GetButtonState(InputAdapter.ButtonId.BUTTON_INPUT_3))
                return;

            // Marks a press that only woke the tool, so that the same press does not also start an
            // action.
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

            if(!availabilityJustEnabled && inputAdapter.GetButtonStateDown(0))
                StartStopAction(true);
            else
                UpdateRay();

            if(inputAdapter.GetButtonStateUp(0))
            {
                StartStopAction(false);
                StartTimeout(10.0f);
            }


            // Button 1 is handled after the other buttons in the same frame; it deactivates the
            // tool and switches the component off, after which Update returns early until
            // something enables it again.
            if(inputAdapter.GetButtonStateDown(1))
            {
                tool.Enable(false);
                tool.enabled = false;
            }
        }

        /// <summary>
        /// Method to be added as an action element for the corresponding menuOpenEvent (called when the scene selection tool's menu was opened or closed).
        /// </summary>
        private void OnMenuOpenEvent(bool flag)
        {
            if(flag)
            {
                // The menu is clamped the same way as with the camera but placed 0.4 ahead.
                // Example: world scale 2 puts it 0.8 ahead at size 1, while scale 0.05 puts it
                // 0.028 ahead at size 0.035.
                Vector3 spawnPos = transform.lossyScale.x > 0.07f ?  transform.position + transform.forward*0.4f * (transform.lossyScale.x)  : transform.position + transform.forward*0.4f * 0.07f;

                Quaternion spawnRot = transform.rotation;

                Vector3 spawnScale = transform.lossyScale.x > 0.07f ? menuSize * transform.lossyScale : menuSize * new Vector3(0.07f,0.07f,0.07f);

                tool.SetMenuTransform(spawnPos, spawnRot, spawnScale);
            }
        }

        #region RayPointer

        private IEnumerator ActivationTimeOut(float duration = 10.0f)
        {
            // Deactivates the tool after the given seconds, but only if it is still active then.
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
            // Any deactivation cancels a pending timeout, so a later timeout cannot deactivate a
            // tool that was activated again.
            if(!flag)
                StopTimeout();
        }

        private async Task UpdateRay()
        {
            // During an action the ray is not cast again; only its visualization is refreshed.
            if(!tool.actionFlag)
                await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward), null, null);
            else
                tool.UpdateRayVisualization();
        }

        private async Task StartStopAction(bool flag)
        {
            // The ray is refreshed first, so starting or stopping the action uses the current hit.
            await UpdateRay();
            tool.StartStopAction(flag);
        }

        #endregion
    }
}
