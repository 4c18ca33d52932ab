/*
 * Maps a single touch on a phone or tablet to scene selection. A touch that begins enables the
 * tool, casts a ray from the camera through the touch point and starts the action. Any other phase
 * except Ended keeps refreshing that ray, and Ended disables the tool and stops the action. Frames
 * with zero or several touches do nothing. When the tool opens its menu, the menu is placed in
 * front of the main camera.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem;
using UnityEngine.XR.ARSubsystems;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace IxsaRa.Core
{
    public class SceneSelectionToolInputBindingsMobiles : MonoBehaviour
    {
        private float menuSize = 0.5f;

        [HideInInspector]
        public SceneSelectionTool tool;
        [HideInInspector]
        public Camera mainCamera;

        void Start()
        {
            if (tool == null)
                return;

            tool.menuOpenEvent.AddListener(OnMenuOpenEvent);
        }

        void Update()
        {
            if (tool == null || tool.enabled == false)
                return;

            if (Touch.activeTouches.Count == 1)
            {
                // enabling and disabling
                Touch touch = Touch.activeTouches[0];
                if (touch.phase == TouchPhase.Began)
                    tool.Enable(true);
                else if (touch.phase == TouchPhase.Ended)
                    tool.Enable(false);

                // ray pointer update and highlighting
                if (touch.phase == TouchPhase.Began)
                    UpdateRayAndStartAction(touch);
                else
                if (touch.phase != TouchPhase.Ended)
                    UpdateRay(touch);

                // action
                if (touch.phase == TouchPhase.Ended)
                    tool.StartStopAction(false);
            }
        }

        private void OnMenuOpenEvent(bool flag)
        {
            if (flag)
            {
                // The menu goes 0.6 ahead of the camera times the camera's x scale, clamped to at
                // least 0.07. It is then lowered by 0.1 times this component's own x scale. At
                // camera scale 1 it sits 0.6 ahead with scale 0.5.
                Vector3 position = mainCamera.transform.lossyScale.x > 0.07f ? mainCamera.transform.position + mainCamera.transform.forward * 0.6f * mainCamera.transform.lossyScale.x : mainCamera.transform.position + mainCamera.transform.forward * 0.6f * 0.07f;
                position -= mainCamera.transform.up * 0.1f * transform.lossyScale.x;
                Quaternion rot = mainCamera.transform.rotation;
                Vector3 scale =  mainCamera.transform.lossyScale.x > 0.07f ? menuSize * mainCamera.transform.lossyScale : menuSize * new Vector3(0.07f, 0.07f, 0.07f);

                tool.SetMenuTransform(position, rot, scale, false);
            }
        }

        private async Task UpdateRay(Touch _touch)
        {
            await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(_touch.screenPosition));
        }

        private async Task UpdateRayAndStartAction(Touch _touch)
        {
            await UpdateRay(_touch);

            tool.StartStopAction(true, null);
        }
    }
}
