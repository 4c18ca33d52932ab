/*
 * Drives a RayPointerTool from a single touch, casting rays from the main camera through the
 * touch's screen position. A touch that begins activates the tool, casts the ray and then starts
 * the action. While the touch moves or rests, the ray follows it, and when it ends the tool is
 * deactivated and the action stopped. Frames with zero touches or with several active touches are
 * ignored. Touch.activeTouches only reports touches once EnhancedTouchSupport has been enabled.
 */
using System.Threading.Tasks;
using UnityEngine;
using IxsaRa.InputSystem;

using UnityEngine.InputSystem.EnhancedTouch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;


namespace IxsaRa.Core
{
    /// <summary>
    /// Handles touch input bindings for the RayPointerTool mobile target.
    /// </summary>
    public class RayPointerToolInputBindingsMobiles : MonoBehaviour
    {
        [HideInInspector]
        public RayPointerTool tool;
        [HideInInspector]
        public Camera mainCamera;

        // Start is called before the first frame update
        void Start()
        {
            if(tool == null)
                return;
        }

        // Update is called once per frame
        void Update()
        {
            if(tool == null)
                return;
            
            if(!tool.enabled)
                return;

            // If a second finger is down, this block is skipped, so a touch that ends while
            // another is active never reaches the Ended branch.
            if(Touch.activeTouches.Count == 1)
            {
                Touch touch = Touch.activeTouches[0];
                if(touch.phase == TouchPhase.Began)
                    tool.Enable(true);
                else if(touch.phase == TouchPhase.Ended)
                    tool.Enable(false);

                // Canceled and every other non-ended phase fall into the middle branch and only
                // update the ray.
                if(touch.phase == TouchPhase.Began)
                    UpdateRayAndStartAction(touch);
                else if(touch.phase != TouchPhase.Ended)
                    UpdateRay(touch);
                else if(touch.phase == TouchPhase.Ended)
                    tool.StartStopAction(false);
            }
        }

        private async Task UpdateRay(Touch _touch)
        {
            await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(_touch.screenPosition), null, null);
        }

        private async Task UpdateRayAndStartAction(Touch _touch)
        {
            await UpdateRay(_touch);
            tool.StartStopAction(true);
        }
    }
}
