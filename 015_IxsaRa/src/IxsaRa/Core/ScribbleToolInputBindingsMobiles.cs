/*
 * Scribbling with a single touch. A touch that begins enables the tool and clears the previous
 * stroke. Every phase except Ended casts a ray from the camera through the touch and adds a point,
 * and Ended disables the tool. While ApplicationManager reports an intersected UI element,
 * starting a stroke and adding points are skipped.
 */
using UnityEngine;
using UnityEngine.InputSystem.XR;
using IxsaRa.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace IxsaRa.Core
{
    public class ScribbleToolInputBindingsMobiles : MonoBehaviour
    {
        [HideInInspector]
        public ScribbleTool tool;
        [HideInInspector]
        public Camera mainCamera;

        /// <summary>
        /// Set from uiElementIntersectedEvent. Ended still disables the tool even while this flag
        /// is true.
        /// </summary>
        private bool interactionBlockedByUIElementIntersection = false;

        void Start()
        {
            if (tool == null)
                return;

            ApplicationManager.instance.uiElementIntersectedEvent.AddListener(OnUIElementIntersectedEvent);
        }

        void Update()
        {
            if (tool == null || tool.enabled == false)
                return;

            if (Touch.activeTouches.Count == 1)
            {
                // start activation
                Touch touch = Touch.activeTouches[0];
                if (touch.phase == TouchPhase.Began)
                {
                    if (!interactionBlockedByUIElementIntersection)
                    {
                        tool.Enable(true);
                        tool.Clear();
                    }
                }
                else
                if (touch.phase == TouchPhase.Ended)
                    tool.Enable(false);

                // ray update and add points
                if (!interactionBlockedByUIElementIntersection && touch.phase != TouchPhase.Ended)
                    AddPoint(touch);
            }
        }

        /// <summary>
        /// The point is added after the ray update completes, and Update does not wait for it.
        /// </summary>
        private async void AddPoint(Touch _touch)
        {
            await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(_touch.screenPosition));
            tool.AddPoint();
        }

        private void OnUIElementIntersectedEvent(bool flag)
        {
            interactionBlockedByUIElementIntersection = flag;
        }
    }
}
