/*
 * Turns left-mouse input into content frame creation for a CreateContentFrameTool. A press enables
 * the tool and starts the tool action when the mouse ray hits UI or nothing. Holding the button
 * 0.5 s triggers one CreateAnnotation, after which held frames only keep the ray updated.
 * Releasing ends creation, stops the action and disables the tool 0.3 s later. There is no drag
 * check, so any held press can reach the hold state.
 */
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using IxsaRa.InputSystem;
using IxsaRa.RayPointer;
using System.Threading.Tasks;
using IxsaRa.Core;

public class CreateContentFrameToolInputBindingsDesktop : MonoBehaviour
{
    [HideInInspector]
    public CreateContentFrameTool tool;
    [HideInInspector]
    public GameObject feedbackRayOrigin;
    [HideInInspector]
    public Camera mainCamera;

    InputAction enableAction;
    public InputAction disabelAction;
    InputAction mouseScreenSpacePosAction;

    float holdClickTime = 0f;
    ClickState click = ClickState.off;
    enum ClickState { off, on, hold }

    private void Awake()
    {
        enableAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseButtonLeft");
        disabelAction = ApplicationManager.instance.ixsaraIA.FindAction("HoldTool");
        mouseScreenSpacePosAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");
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
            StartStopAction(true);
        }
        else if (enableAction.IsPressed())
        {
            if (click == ClickState.on)
            {
                CheckHoldClick();
                if (click == ClickState.hold)
                {
                    // Runs once, on the frame the hold is reached.
                    CreateAnnotation();


                }
            }
            else if (click == ClickState.hold)
            {
                UpdateRay();
            }
            
        }

        if (enableAction.WasReleasedThisFrame())
        {
            tool.EndCreateAnnotation();
            StartStopAction(false);
            // The coroutine stops the action again before disabling the tool after 0.3 s.
            StartCoroutine("DisableTool");
            click = ClickState.off;
            holdClickTime = 0f;


        }
    }

    void CheckHoldClick()
    {
    holdClickTime += Time.deltaTime;
        if (holdClickTime >= 0.5f)
        {
            click = ClickState.hold;

            

        }
        
    }

    private async Task<PointerHitInfo> UpdateRay()
    {
        // With a feedback origin set, its world position is passed as the third AsyncRayUpdate
        // argument.
        if (feedbackRayOrigin != null)
        {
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

        if (tool.GetRayInteractable() == null && hitInfo != null && hitInfo.gameObject != null)
        {
            // A hold over UI starts the tool action instead of placing a frame; any other hit
            // places one.
            if(hitInfo.gameObject.layer == LayerMask.NameToLayer("UI"))
            {
                tool.StartStopAction(true);
            } else
            {
                tool.CreateAnnotation();
            }
            
        }

        

    }

    async private Task StartStopAction(bool flag)
    {
        
        if (flag)
        {
            var hitInfo = await UpdateRay();
            // Non-UI hits return without starting the action; UI hits or no hit reach
            // tool.StartStopAction.
            if (hitInfo.gameObject)
            {
                if (hitInfo.gameObject.layer != LayerMask.NameToLayer("UI"))
                {
                    return;
                }
            }
        }
        tool.StartStopAction(flag);

      
        

    }

    System.Collections.IEnumerator DisableTool()
    {
        tool.StartStopAction(false);
        yield return new WaitForSeconds(0.3f);
        tool.Enable(false);

    }

}
