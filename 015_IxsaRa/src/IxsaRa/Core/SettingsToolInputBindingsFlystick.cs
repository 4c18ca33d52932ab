using IxsaRa.Core;
using UnityEngine;


using UnityEngine.Events;
using UnityEngine.InputSystem;
using System.Threading.Tasks;
using static IxsaRa.Core.SettingsTool;
using IxsaRa.RayPointer;
using UnityEngine.InputSystem.EnhancedTouch;


using IxsaRa.InputSystem;

using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    /// <summary>
    /// Flystick bindings: trigger (A) shows and clicks the ray, B switches the tool off, and 10 s
    /// after the trigger is released the ray hides itself.
    /// </summary>
    public class SettingsToolInputBindingsFlystick : MonoBehaviour
    {
        [HideInInspector] public InputAdapterBaseClass inputAdapter;
        [HideInInspector] public SettingsTool tool;

        private float menuSize = 0.5f;

        private System.Collections.IEnumerator activationTimeOutCoroutine;

        // Start is called before the first frame update
        void Start()
        {
            //Register for Events
            tool.enableEvent.AddListener(OnEnableEvent);
            tool.menuOpenEvent.AddListener(OnMenuOpenEvent);
        }

        // Update is called once per frame
        void Update()
        {
            if (inputAdapter == null || tool == null)
                return;

            if (!tool.enabled)
                return;

            //Skip in Navigation or Manipulation
            if (inputAdapter.GetButtonState((int)FlystickButtons.S) || inputAdapter.GetButtonState((int)FlystickButtons.F))
                return;


            // Button Logic
            bool skipFrame = false; //SkipFrame because of activate and action logic
            // The first trigger press only turns the ray on; clicking needs a second press, so one
            // press does not also hit whatever it points at.
            if (inputAdapter.GetButtonStateDown((int)FlystickButtons.A))    //Trigger Button
            {
                //Enable/Disable Tool with Trigger Button
                if (!tool.enabledFlag)
                {
                    skipFrame = true;
                    tool.Enable(true);
                }
                // Any trigger press cancels a running auto-off timer.
                StopTimeout();
            }
            if (!skipFrame && inputAdapter.GetButtonStateDown((int)FlystickButtons.A))
                _ = StartStopAction(true);  //Update Raycast with Trigger Button
            else
                _ = UpdateRay();    //evaluate raycast every frame

            if (inputAdapter.GetButtonStateUp((int)FlystickButtons.A))
            {
                _ = StartStopAction(false);    //StartStopAction(false) can be expensive as touchedIntractbales are evaluated inside
                // The 10 s timer turns the ray off if the trigger is not pressed again.
                StartTimeout(10.0f);
            }

            //Deactivate the Tool
            if (inputAdapter.GetButtonStateDown((int)FlystickButtons.B)) // T Button => This works better on menu
            {
                tool.Enable(false);
                // Disabling the component also makes OnDisable run, which calls Enable(false)
                // again and raises enableEvent(false).
                tool.enabled = false;   // Disable the script component too, other num pad actions work this way
            }
        }

        private void OnMenuOpenEvent(bool flag)
        {
            if (flag)
            {
                //Hover Menu in Front of Controller
                var position = transform.position + transform.forward * 0.4f * transform.lossyScale.x;
                var rotation = transform.rotation;
                var scale = menuSize * transform.lossyScale;
                tool.SetMenuTransform(position, rotation, scale);
            }
        }

        private System.Collections.IEnumerator ActivationTimeOut(float duration = 10.0f)
        {
            yield return new WaitForSeconds(duration);

            // Only turns off a ray that is still on, so a timer that outlived a manual turn-off
            // does no harm.
            if (tool.enabledFlag)
                tool.Enable(false);
        }

        void StopTimeout()
        {
            if (activationTimeOutCoroutine != null)
                StopCoroutine(activationTimeOutCoroutine);
        }

        void StartTimeout(float duration = 10.0f)
        {
            // Stops any older timer first, so only one can be pending.
            StopTimeout();
            activationTimeOutCoroutine = ActivationTimeOut(duration);
            StartCoroutine(activationTimeOutCoroutine);
        }

        private void OnEnableEvent(bool flag)
        {
            // Turning the tool off cancels the timer so it cannot fire later.
            if (!flag)
                StopTimeout();
        }

        async private Task UpdateRay()
        {
            if (!tool.actionFlag)
                await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward));
            else
                tool.UpdateRayVisualization();
        }

        async private Task StartStopAction(bool flag)
        {
            if (flag)
                await UpdateRay();
            tool.StartStopAction(flag);
        }
    }
}
