/*
 * Turns left-mouse input into annotation creation for a CreateAnnotationTool. A press enables the
 * tool and starts an asynchronous ray check that decides whether the press counts as a drag. A
 * press held 0.5 s without dragging creates one annotation, and later held frames move it.
 * Releasing ends creation, stops the action and disables the tool 0.3 s later. All rays come from
 * the mouse position through the main camera.
 */
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using IxsaRa.InputSystem;
using IxsaRa.RayPointer;
using System.Threading.Tasks;

public class CreateAnnotationToolInputBindingsDesktop : MonoBehaviour
{
    [HideInInspector]
    public CreateAnnotationTool tool;
    [HideInInspector]
    public GameObject feedbackRayOrigin;
    [HideInInspector]
    public Camera mainCamera;

    InputAction enableAction;
    public InputAction disabelAction;
    InputAction mouseScreenSpacePosAction;

    /// <summary>
    /// Seconds the button has been held without dragging; reset on release and on every dragging
    /// frame.
    /// </summary>
    float holdClickTime = 0f;
    bool dragging = false;
    /// <summary>
    /// on while a press can still become a hold; hold once 0.5 s has passed, after which only the
    /// position update runs.
    /// </summary>
    ClickState click = ClickState.off;
    enum ClickState {off, on, hold }

    private void Awake()
    {
        enableAction = IxsaRa.Core.ApplicationManager.instance.ixsaraIA.FindAction("MouseButtonLeft");
        disabelAction = IxsaRa.Core.ApplicationManager.instance.ixsaraIA.FindAction("HoldTool");
        mouseScreenSpacePosAction = IxsaRa.Core.ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");
    }

    void Update()
    {
        if (tool == null) return;
        // While HoldTool is pressed every mouse event is ignored, including the release cleanup
        // below.
        if (!tool.enabled || disabelAction.IsPressed()) return;

        if (enableAction.WasPerformedThisFrame())
        {
            tool.Enable(true);

            click = ClickState.on;
            // Not awaited, so dragging is set only when the ray result arrives; until then it
            // keeps its earlier value.
            StartStopAction(true);
        }
        else if (enableAction.IsPressed())
        {
            if (click == ClickState.on)
            {
                CheckHoldClick();
                // Reached only on the frame CheckHoldClick switches on to hold, so one hold
                // creates at most one annotation.
                if (click == ClickState.hold)
                {
                    CreateAnnotation();
                }
            }
            else if (click == ClickState.hold)
            {
                UpdateAnnotationPosition();
            }

        }

        if (enableAction.WasReleasedThisFrame())
        {
            tool.EndCreateAnnotation();
            StartStopAction(false);
            // The coroutine stops the action again and turns the tool off after 0.3 s, so the tool
            // stays enabled briefly after release.
            StartCoroutine("DisableTool");
            click = ClickState.off;
            holdClickTime = 0f;

        }
    }

    void CheckHoldClick()
    {
        // A drag restarts the timer every frame, so a drag never becomes a hold and never creates
        // an annotation.
        if (!dragging)
        {
            holdClickTime += Time.deltaTime;
            if (holdClickTime >= 0.5f)
            {
                click = ClickState.hold;

            }
        }
        else
        {
            holdClickTime = 0f;
        }
    }

    private async Task<PointerHitInfo> UpdateRay()
    {
        // With a feedback origin set, its world position is passed as the third AsyncRayUpdate
        // argument.
        if(feedbackRayOrigin != null) {
            return await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()), null, feedbackRayOrigin.transform.position); 
        }
        else
        {
            return await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()));
        }
    }

    async void CreateAnnotation()
    {
        var hitInfo = await UpdateRay();

        // Creation needs no interactable under the ray and a hit on an object outside the UI
        // layer.
        if (tool.GetRayInteractable() == null && hitInfo != null && hitInfo.gameObject != null && hitInfo.gameObject.layer != LayerMask.NameToLayer("UI"))
        {
            tool.CreateAnnotation();
        }
    }

    async void UpdateAnnotationPosition()
    {
        var hitInfo = await UpdateRay();
        tool.UpdateAnnotationPosition();
       
    }

    async private Task StartStopAction(bool flag)
    {
        if (flag)
        {
            var hitInfo = await UpdateRay();
            // Only a press on an AnnotationEdit or UI object starts the tool action and counts as
            // a drag; any other hit or no hit leaves the hold timer free to run.
            if (hitInfo.gameObject)
            {
                if (hitInfo.gameObject.layer != LayerMask.NameToLayer("AnnotationEdit") && hitInfo.gameObject.layer != LayerMask.NameToLayer("UI"))
                {
                    dragging = false;
                }
                else
                {
                    tool.StartStopAction(flag);
                    dragging = true;
                }
            }
            else
            {
                dragging = false;
            }
        }
        else
        {
            dragging = false;
            tool.StartStopAction(flag);

        }
    }

    System.Collections.IEnumerator DisableTool()
    {
        tool.StartStopAction(false);
        yield return new WaitForSeconds(0.3f);
        tool.Enable(false);

    }

}
