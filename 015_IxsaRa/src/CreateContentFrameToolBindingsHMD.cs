/*
 * Drives a CreateContentFrameTool from an analog trigger read through an InputAdapterBaseClass.
 * Each threshold check compares GetValue with GetValueLF, so it fires only on the frame the
 * trigger crosses that threshold. Crossing 0.2 upward enables the tool, and crossing it downward
 * disables it through a short coroutine. A full press (1.0) starts the action, and holding it 0.5
 * s creates one frame. Rays start at this object's position along its forward axis.
 */
using System.Collections;
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using IxsaRa.InputSystem;
using IxsaRa.RayPointer;
using System.Threading.Tasks;

public class CreateContentFrameToolBindingsHMD : MonoBehaviour
{
    [HideInInspector]
    public InputAdapterBaseClass inputAdapter;
    [HideInInspector]
    public CreateContentFrameTool tool;

   

    ClickState click = ClickState.off;

    float holdClickTime = 0f;
    enum ClickState { off, on, hold }

    private void Start()
    {
    }

    void Update()
    {
        if (inputAdapter == null) return;

        if (!tool.enabled) return;

        if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) >= 0.2f && inputAdapter.GetValueLF(InputEnums.InputAdapterActionID.Trigger) < 0.2f)
        {
            tool.Enable(true);
        }
        if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) < 0.2f && inputAdapter.GetValueLF(InputEnums.InputAdapterActionID.Trigger) >= 0.2f)
        {
            StartCoroutine("FalseEnable");


        }


        if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) >= 1f && inputAdapter.GetValueLF(InputEnums.InputAdapterActionID.Trigger) < 1f)
        {
            click = ClickState.on;
            // Not awaited; the tool action starts only when the ray hits a UI object or nothing.
            StartStopAction(true);
        }
        else if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) >= 1f)
        {
            UpdateRay();

            if (click == ClickState.on)
            {
                CheckHoldClick();
                if (click == ClickState.hold)
                {
                    // Reached only on the frame the timer passes 0.5 s, so one full press creates
                    // at most one frame.
                    CreateAnnotation();
                }


            }

        }
        else if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) >= 0.2f)
        {
            // A half-pressed trigger keeps the ray updated but cancels any pending hold.
            UpdateRay();

            click = ClickState.off;
            holdClickTime = 0f;
        }
        else
        {
            click = ClickState.off;
            holdClickTime = 0f;
        }
       

        // Leaving full press ends the action and closes frame creation, even while the trigger
        // stays above 0.2.
        if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) < 1f && inputAdapter.GetValueLF(InputEnums.InputAdapterActionID.Trigger) >= 1f)
        {
            StartStopAction(false);
            tool.EndCreateAnnotation();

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
        return await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward));
    }

    async void CreateAnnotation()
    {
        var hitInfo = await UpdateRay();

        if (tool.GetRayInteractable() == null && hitInfo != null && hitInfo.gameObject != null && hitInfo.gameObject.layer != LayerMask.NameToLayer("UI"))
        {
            
           tool.CreateAnnotation();
        }
    }

    async private Task StartStopAction(bool flag)
    {

        if (flag)
        {
            var hitInfo = await UpdateRay();
            // A hit on a non-UI object returns without starting the action; a UI hit or an empty
            // hit falls through to the tool.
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

    async void UpdateAnnotationPosition()
    {
        await UpdateRay();

    }

    /// <summary>
    /// Stops the action and hides the ray immediately, then disables the tool 0.1 s later.
    /// </summary>
    IEnumerator FalseEnable()
    {
        tool.StartStopAction(false);
        tool.EnableRayPointerVisualization(false);

        yield return new WaitForSeconds(0.1f);

        tool.Enable(false);

    }



}   
