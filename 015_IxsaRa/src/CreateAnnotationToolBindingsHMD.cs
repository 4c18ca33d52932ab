/*
 * Drives CreateAnnotationTool from a controller trigger each frame, casting the ray from this
 * object's position along its forward axis. Pressing past 0.2 enables the tool, and releasing
 * below 0.2 disables it after a short delay. A full press starts an action; holding it 0.5 seconds
 * without dragging creates an annotation that follows the ray until the trigger drops below full,
 * which ends creation. A full press on an AnnotationEdit or UI object counts as dragging, which
 * keeps the hold timer from running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using IxsaRa.InputSystem;
using IxsaRa.RayPointer;

public class CreateAnnotationToolBindingsHMD : MonoBehaviour
{
    [HideInInspector] public InputAdapterBaseClass inputAdapter = null;
    [HideInInspector] public CreateAnnotationTool tool;
    
    //Global variables and enumerations
    float holdClickTime = 0f;
    bool dragging = false;
    
    /// <summary>
    /// off is idle, on is a full press still being timed, hold means the annotation has been
    /// created.
    /// </summary>
    private enum ClickState
    {
        off,
        on,
        hold
    }
	ClickState click = ClickState.off;

    void Start()
    {
    }

    
    // Update is called once per frame
    void Update()
    {
        if (inputAdapter == null)
            return;

        if (!tool.enabled)
            return;

        //Enable
        if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) >= 0.2f && inputAdapter.GetValueLF(InputEnums.InputAdapterActionID.Trigger) < 0.2f)
        {
            tool.Enable(true);
        }
        if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) < 0.2f && inputAdapter.GetValueLF(InputEnums.InputAdapterActionID.Trigger) >= 0.2f)
        {
            StartCoroutine("FalseEnable");
        }

        //Input is true
        if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) >= 1f && inputAdapter.GetValueLF(InputEnums.InputAdapterActionID.Trigger) < 1f)
        {
            click = ClickState.on;
            StartStopAction(true);
        }
        else if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) >= 1f)
        {
            UpdateRay();
            // Creation happens only on the frame the state turns from on to hold; later frames
            // take the hold branch and move the label.
            if (click == ClickState.on)
            {
                CheckHoldClick();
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
        else if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) >= 0.2f)
        {
            UpdateRay();
            click = ClickState.off;
            holdClickTime = 0f;
        }
        else
        {
            click = ClickState.off;
            holdClickTime = 0f;
        }

        //Input is false   
        if (inputAdapter.GetValue(InputEnums.InputAdapterActionID.Trigger) < 1f && inputAdapter.GetValueLF(InputEnums.InputAdapterActionID.Trigger) >= 1f)
        {
            StartStopAction(false);
            tool.EndCreateAnnotation();
        }
    }
    
    //If not dragging, increase holdClickTime deltime to define the nature of mouse-click
    void CheckHoldClick()
    {
        if (!dragging)
        {
            holdClickTime += Time.deltaTime;
            // At 60 frames per second, about 30 frames of steady full press reach hold.
            if (holdClickTime >= 0.5f)
                click = ClickState.hold;
        } else
        {
            holdClickTime = 0f;
        }
    }


    /* Bindings methods
     */

    // async wrapper to check if interactable was hit already before annotation creation
    async Task<PointerHitInfo> UpdateRay()
    {
        return await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward));
    }

    async void CreateAnnotation()
    {
        PointerHitInfo _mouseHit = await UpdateRay();
        // Nothing is created while the tool reports a ray interactable, or when the hit is missing
        // or on the UI layer.
        if (tool.GetRayInteractable() == null && _mouseHit != null)
            if (_mouseHit.gameObject != null)
            {
                if(_mouseHit.gameObject.layer != LayerMask.NameToLayer("UI"))
                    tool.CreateAnnotation();
            }
    }

    /// <summary>
    /// Start or stop the creation of an annotation
    /// </summary>
    /// <param name="flag"></param>
    async Task StartStopAction(bool flag)
    {
        if (flag == true)
        {
            PointerHitInfo _hitInfo;
            _hitInfo = await UpdateRay();
            // Only hits on AnnotationEdit or UI start a tool action and mark dragging; any other
            // result leaves the tool untouched.
            if (_hitInfo.gameObject && (_hitInfo.gameObject.layer == LayerMask.NameToLayer("AnnotationEdit") || _hitInfo.gameObject.layer == LayerMask.NameToLayer("UI")))
            {
                tool.StartStopAction(flag);
                dragging = true;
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

    async void UpdateAnnotationPosition()
    {
        PointerHitInfo _mouseHit = await UpdateRay();  
        tool.UpdateAnnotationPosition();
    }

    IEnumerator FalseEnable()
    {
        // Stops the action and hides the ray at once, then waits 0.1 seconds before disabling the
        // tool.
        tool.StartStopAction(false);
        tool.EnableRayPointerVisualization(false);
        yield return new WaitForSeconds(0.1f);
        tool.Enable(false);
    }
}
