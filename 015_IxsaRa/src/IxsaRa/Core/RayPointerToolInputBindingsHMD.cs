/*
 * Maps an HMD controller's analog trigger, value 0, onto a RayPointerTool using two thresholds. A
 * threshold counts as crossed when GetValue is on one side of it and GetValueLF is on the other.
 * Crossing 0.2 upward activates the tool and crossing it downward deactivates it. Crossing 0.8
 * upward casts the ray and starts the action, and crossing it downward stops the action. Button 2
 * deactivates the tool and, while held, suppresses all trigger handling.
 */
using System.Threading.Tasks;
using UnityEngine;
using IxsaRa.InputSystem;


namespace IxsaRa.Core
{
    /// <summary>
    /// Handles HMD motion controller input bindings for the RayPointerTool HMD target.
    /// </summary>
    public class RayPointerToolInputBindingsHMD : MonoBehaviour
    {
        public InputAdapterBaseClass inputAdapter;
        [HideInInspector]
        public RayPointerTool tool;

        // Update is called once per frame
        void Update()
        {
            
            if(inputAdapter == null)
                return;
            
            if(!tool.enabled)
                return;

            if(inputAdapter.GetButtonStateDown(InputAdapter.ButtonId.BUTTON_INPUT_2))
                tool.Enable(false);

            if(inputAdapter.GetButtonState(InputAdapter.ButtonId.BUTTON_INPUT_2))
                return;


            // Example: GetValue 0.5 with GetValueLF 0.1 activates the tool, and because 0.8 was
            // not crossed the frame only updates the ray.
            if(inputAdapter.GetValue(0) >= 0.2f && inputAdapter.GetValueLF(0) < 0.2f)
                tool.Enable(true);
            if(inputAdapter.GetValue(0) < 0.2f && inputAdapter.GetValueLF(0) >= 0.2f)
                tool.Enable(false);

            if(inputAdapter.GetValue(0) >= 0.8f && inputAdapter.GetValueLF(0) < 0.8f)
                UpdateRayAndStartAction();
            else if(inputAdapter.GetValue(0) >= 0.2f)
                UpdateRay();

            if(inputAdapter.GetValue(0) < 0.8f && inputAdapter.GetValueLF(0) >= 0.8f)
                tool.StartStopAction(false);
        }

        private async Task UpdateRay()
        {
            // The ray runs along this object's forward axis, with no feedback origin.
            await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward), null, null);
        }

        private async Task UpdateRayAndStartAction()
        {
            await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward), null, null);
            tool.StartStopAction(true);
        }

    }
}
