/*
 * Scribbling with hand tracking through an InputAdapterHMDHand. While Button0 is held, the
 * thumb-index pinch matrix gives the ray origin and direction, and a point is added each frame. A
 * Button0 release enables the tool and clears the stroke, and a Button0 press disables it.
 */
using UnityEngine;
using IxsaRa.InputSystem;

namespace IxsaRa.Core
{
    public class ScribbleToolInputBindingsHMDHand : MonoBehaviour
    {
        [HideInInspector]
        public InputAdapterHMDHand inputAdapter;
        [HideInInspector]
        public ScribbleTool tool;

        void Start()
        {
        }

        void Update()
        {
            if (inputAdapter == null)
                return;

            if (tool.enabled == false)
                return;

            if (inputAdapter.GetButtonStateUp((int)InputAdapterHMDHand.ButtonNames.Button0))
            {
                tool.Enable(true);
                tool.Clear();
            }
            if (inputAdapter.GetButtonStateDown((int)InputAdapterHMDHand.ButtonNames.Button0))
                tool.Enable(false);

            if (inputAdapter.GetButtonState((int)InputAdapterHMDHand.ButtonNames.Button0))
            {
                Matrix4x4 mover = inputAdapter.GetThumbIndexPinchMatrix();

                tool.AsyncRayUpdate(new Ray(mover.GetPosition(), mover.rotation * Vector3.forward));

                // ScribbleTool.AddPoint uses this point only when the ray has no hit. It lies
                // rayLength ahead of the pinch, scaled by the matrix's x scale.
                Vector3 fallbackPoint = mover.GetPosition() + mover.rotation * Vector3.forward * tool.rayLength * mover.lossyScale.x;
                tool.AddPoint(fallbackPoint);
             }
        }
    }
}
