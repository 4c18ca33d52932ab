/*
 * Scribbling with a tracked controller's trigger (Value0). Rising through 0.2, judged against the
 * GetValueLF value, enables the tool and clears the old stroke, and falling below 0.2 disables it.
 * Between 0.2 and 0.8 only the ray is updated, while 0.8 or more adds points. Button2 disables the
 * tool on press and blocks all trigger handling while held.
 */
using UnityEngine;
using IxsaRa.InputSystem;

namespace IxsaRa.Core
{
    public class ScribbleToolInputBindingsHMD : MonoBehaviour
    {
        [HideInInspector]
        public InputAdapterBaseClass inputAdapter;
        [HideInInspector]
        public ScribbleTool tool;

        void Update()
        {
            if (inputAdapter == null)
                return;
            if (tool.enabled == false)
                return;

            if (inputAdapter.GetButtonStateDown((int)InputAdapterBaseClass.ButtonNames.Button2))
                tool.Enable(false);

            if (inputAdapter.GetButtonState((int)InputAdapterBaseClass.ButtonNames.Button2))
                return;

            // handle trigger starting and end of stroke
            if (inputAdapter.GetValue((int)InputAdapterBaseClass.ValueNames.Value0) >= 0.2f && inputAdapter.GetValueLF((int)InputAdapterBaseClass.ValueNames.Value0) < 0.2f)
            {
                tool.Enable(true);
                tool.Clear();
            }
            if (inputAdapter.GetValue((int)InputAdapterBaseClass.ValueNames.Value0) < 0.2f && inputAdapter.GetValueLF((int)InputAdapterBaseClass.ValueNames.Value0) >= 0.2f)
                tool.Enable(false);

            // handle adding points vs only update ray
            if (inputAdapter.GetValue((int)InputAdapterBaseClass.ValueNames.Value0) >= 0.2f)
            {
                // A half-pulled trigger at 0.5 shows the ray without drawing. Pulling to 0.8 or
                // beyond places a point each frame at the ray's hit or end.
                if (inputAdapter.GetValue((int)InputAdapterBaseClass.ValueNames.Value0) >= 0.8f)
                    AddPoint();
                else
                    UpdateRay();
            }

        }

        private async void UpdateRay()
        {
            // With zOffset 0 the ray starts exactly at the controller. A nonzero value would shift
            // the start along forward, scaled by lossyScale.x.
            float zOffset = 0.0f;

            await tool.AsyncRayUpdate(new Ray(transform.position + transform.forward * zOffset * transform.lossyScale.x, transform.forward));
        }

        private async void AddPoint()
        {
            float zOffset = 0.0f;

            await tool.AsyncRayUpdate(new Ray(transform.position + transform.forward * zOffset * transform.lossyScale.x, transform.forward));
            tool.AddPoint();
        }
    }
}
