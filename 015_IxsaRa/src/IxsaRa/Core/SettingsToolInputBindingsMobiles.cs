/*
 * Drives a SettingsTool with a single finger. A touch that begins enables the tool, casts a camera
 * ray through the touch point and then starts the action. Later phases keep the ray updated until
 * the touch ends, which disables the tool and stops the action. When the tool opens its menu, the
 * menu is placed in front of the camera and slightly below its centre.
 */
using IxsaRa.Core;
using UnityEngine;


using UnityEngine.Events;
using UnityEngine.InputSystem;
using System.Threading.Tasks;
using static IxsaRa.Core.SettingsTool;
using IxsaRa.RayPointer;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;


using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    public class SettingsToolInputBindingsMobiles : MonoBehaviour
    {
        [HideInInspector] public SettingsTool tool;
        [HideInInspector] public Camera mainCamera;

        private float menuSize = 0.5f;

        // Start is called before the first frame update
        void Start()
        {
            if (tool == null)
                return;

            //Register for Events
            tool.menuOpenEvent.AddListener(OnMenuOpenEvent);
        }

        // Update is called once per frame
        void Update()
        {
            if (tool == null)
                return;

            // SettingsToolInitializer disables this tool component right after creating it, so
            // touches are ignored here until the component is enabled again.
            if (!tool.enabled)
                return;


            // Update Raycast and start interaction on touch
            if (Touch.activeTouches.Count == 1)
            {
                // This block is reached only while exactly one touch is active. A second finger
                // makes the whole block skip for as long as it stays down.
                Touch activeTouch = Touch.activeTouches[0];
                if (activeTouch.phase == TouchPhase.Began)
                    tool.Enable(true);
                else if (activeTouch.phase == TouchPhase.Ended)
                    tool.Enable(false);

                // A Began touch raycasts and then starts the action. Any phase other than Began or
                // Ended, such as Moved or Stationary, only refreshes the ray.
                if (activeTouch.phase ==  TouchPhase.Began)
                    _ = UpdateRayAndStartAction(activeTouch);
                else if (activeTouch.phase != TouchPhase.Ended) //Ended is below
                    _ = UpdateRay(activeTouch);

                // An Ended touch disables the tool above and then stops the action in the same
                // frame.
                if (activeTouch.phase == TouchPhase.Ended)
                    tool.StartStopAction(false);   //StartStopAction(false) can be expensive as touched intractable are evalutated inside
            }
        }


        private void OnMenuOpenEvent(bool flag)
        {
            if (flag)
            {
                //Hover Menu in Front of Camera with slighty Downwards Orientation
                var position = mainCamera.transform.position + mainCamera.transform.forward * 0.6f * mainCamera.transform.lossyScale.x;
                // Example: with all scales at 1 the menu sits 0.6 m ahead of the camera and 0.1 m
                // below its centre. The downward offset uses this object's scale, not the
                // camera's.
                position += -mainCamera.transform.up * 0.1f * transform.lossyScale.x;
                var rotation = mainCamera.transform.rotation;
                var scale = menuSize * mainCamera.transform.lossyScale;
                tool.SetMenuTransform(position, rotation, scale);
            }
        }


        async private Task UpdateRay(Touch _touch)
        {
            await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(_touch.screenPosition));
        }

        async private Task UpdateRayAndStartAction(Touch _touch)
        {
            // The action starts only after the raycast task completes, so it acts on the hit under
            // the new touch.
            await UpdateRay(_touch);

            tool.StartStopAction(true);
        }
    }
}
