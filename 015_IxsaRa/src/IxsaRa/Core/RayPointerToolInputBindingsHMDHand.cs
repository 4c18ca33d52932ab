/*
 * Drives a RayPointerTool from tracked hand input without a continuous ray. While the tool is
 * inactive, releasing button 0 or 1 activates it with the ray drawing hidden and casts a single
 * ray from the matching finger pair. If that ray hits a drag trigger whose interactable object has
 * no XR interactable, or hits a rotation knob or a rotation lever, the action starts anchored to
 * the adapter's wrist object. While the tool is active, pressing exactly one of the two buttons
 * deactivates it and stops the action.
 */
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.InputSystem;


namespace IxsaRa.Core
{
    /// <summary>
    /// Handles input bindings for the RayPointerTool HMD hand target.
    /// </summary>
    public class RayPointerToolInputBindingsHMDHand : MonoBehaviour
    {
        [HideInInspector]
        public InputAdapterHMDHand inputAdapter;
        [HideInInspector]
        public RayPointerTool tool;

        // Start is called before the first frame update
        void Start()
        {
        }

        // Update is called once per frame
        void Update()
        {
            if(inputAdapter == null)
                return;
            
            if(!tool.enabled)
                return;

            if(!tool.enabledFlag)
            {
                if(inputAdapter.GetButtonStateUp(InputAdapter.ButtonId.BUTTON_INPUT_0) || inputAdapter.GetButtonStateUp(InputAdapter.ButtonId.BUTTON_INPUT_1))
                {
                    tool.Enable(true);
                    tool.EnableRayPointerVisualization(false);
                    // Button 0 is checked first, so if both buttons are released in the same
                    // frame, finger pair 0 is used.
                    if(inputAdapter.GetButtonStateUp(InputAdapter.ButtonId.BUTTON_INPUT_0))
                        UpdateRayAndStartAction(0);
                    else if(inputAdapter.GetButtonStateUp(InputAdapter.ButtonId.BUTTON_INPUT_1))
                        UpdateRayAndStartAction(1);
                }
            }

            
            if(tool.enabledFlag)
            {
                // Pressing both buttons together, or pressing one while the other is held, does
                // not deactivate the tool.
                if(   (inputAdapter.GetButtonStateDown(InputAdapter.ButtonId.BUTTON_INPUT_0) && !inputAdapter.GetButtonState(InputAdapter.ButtonId.BUTTON_INPUT_1))
                   || (inputAdapter.GetButtonStateDown(InputAdapter.ButtonId.BUTTON_INPUT_1) && !inputAdapter.GetButtonState(InputAdapter.ButtonId.BUTTON_INPUT_0)) )
                {
                    tool.Enable(false);
                    tool.StartStopAction(false, null);
                }
            }
        }

        private void UpdateRayAndStartAction(int fingerPair)
        {
            // First try: a ray along the forward axis of the finger pair's proximal pointing
            // matrix, with the matrix's x scale passed as the second argument.
            Matrix4x4 matrix = inputAdapter.GetFingerPairProximalPointingMatrix(fingerPair);
            tool.RayUpdate(new Ray(matrix.GetPosition(), matrix.rotation * Vector3.forward), matrix.lossyScale.x);
            if(!tool.LastRaycastHitSomething())
            {
                // Fallback: finger 0 is always tried, then finger 1 for pair 0 or finger 2 for
                // pair 1, and any other pair number tries finger 0 only; the loop stops at the
                // first finger whose ray hits.
                List<int> fingerIDs = new List<int>();
                fingerIDs.Add(0);
                if(fingerPair == 0)
                    fingerIDs.Add(1);
                else if(fingerPair == 1)
                    fingerIDs.Add(2);

                for (int idx = 0; idx < fingerIDs.Count; idx++)
                {
                    matrix = inputAdapter.GetFingerProximalToTipMatrix(fingerIDs[idx]);
                    tool.RayUpdate(new Ray(matrix.GetPosition(), matrix.rotation * Vector3.forward), matrix.lossyScale.x);
                    if(tool.LastRaycastHitSomething())
                        break;
                }
            }

            if(tool.LastRaycastHitSomething())
            {
                // The action starts only for these three kinds of target; any other hit leaves the
                // tool active but without an action.
                DragTrigger dragTrigger = tool.rayPointer.hitInfo.gameObject.GetComponent<DragTrigger>();
                RotationKnobHandle rotationKnobObj = tool.rayPointer.hitInfo.gameObject.GetComponentInParent<RotationKnobHandle>();
                RotationLeverHandle rotationLeverObj = tool.rayPointer.hitInfo.gameObject.GetComponentInParent<RotationLeverHandle>();
                if(   dragTrigger != null && !dragTrigger.rayInteractable.gameObject.GetComponent<UnityEngine.XR.Interaction.Toolkit.Interactables.XRBaseInteractable>()
                   || rotationKnobObj != null
                   || rotationLeverObj != null )
                    tool.StartStopAction(true, inputAdapter.wristGO);
            }
        }

    }
}
