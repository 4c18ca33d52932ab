/*
 * Drives CreateAnnotationTool from a single touch, casting rays from mainCamera through the
 * touch's screen position. A touch that begins creates an annotation, later phases other than
 * Ended move it, and Ended disables the tool, releasing the label; with zero or several touches
 * nothing happens. Each ray update is awaited before the tool acts, so it works with the current
 * touch position.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using IxsaRa.RayPointer;
using IxsaRa.ViewingSetupModule;
using IxsaRa.OldUI;
using IxsaRa.Core;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

public class CreateAnnotationToolBindingsMobiles : MonoBehaviour
{
    [HideInInspector]
    public CreateAnnotationTool tool;
    [HideInInspector]
    public Camera mainCamera;

    public void Start()
    {

    }


    public void Update()
    {
        if (tool == null)
            return;

        if (!tool.enabled)
            return;

        if (Touch.activeTouches.Count == 1)
        {
            Touch touch = Touch.activeTouches[0];

            //beginning of new action
            if (touch.phase == TouchPhase.Began)
            {
                CreateAnnotation(touch);
            }
            //end of action with raycast
            else if (touch.phase == TouchPhase.Ended)
            {
                tool.Enable(false);
            }

            //during action
            else if (touch.phase != TouchPhase.Ended)
            {
                // Covers Moved, Stationary and Canceled, since Ended is handled above.
                UpdateAnnotationPosition(touch);
            }

        }

    }

    async void CreateAnnotation(Touch _touch)
    {
        await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(_touch.screenPosition));
        tool.CreateAnnotation();
    }
    async void UpdateAnnotationPosition(Touch _touch)
    {
        await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(_touch.screenPosition));
        tool.UpdateAnnotationPosition();
    }

}
