/*
 * Turns a tracked controller's trigger (Value0) into scene selection commands. Each frame it
 * compares the current value with its GetValueLF value to catch threshold crossings, then enables
 * or disables the tool, casts a ray along the controller's forward axis, and starts or stops the
 * tool's action. When the tool reports an opened menu, the menu is placed in front of the
 * controller. Start subscribes to that event only if tool is already set.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem.XR;
using IxsaRa.InputSystem;

namespace IxsaRa.Core
{
    public class SceneSelectionToolInputBindingsHMD : MonoBehaviour
    {
        private float menuSize = 0.5f;

        [HideInInspector]
        public InputAdapterBaseClass inputAdapter;
        [HideInInspector]
        public SceneSelectionTool tool;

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

            if (inputAdapter.GetButtonStateDown((int)InputAdapterBaseClass.ButtonNames.Button2))
                tool.Enable(false);

            // Button2 disables the tool on press, and while it stays held every trigger check
            // below is skipped.
            if (inputAdapter.GetButtonState((int)InputAdapterBaseClass.ButtonNames.Button2))
                return;

            // tool enabling
            if (inputAdapter.GetValue((int)InputAdapterBaseClass.ValueNames.Value0) >= 0.2f && inputAdapter.GetValueLF((int)InputAdapterBaseClass.ValueNames.Value0) < 0.2f)
                tool.Enable(true);
            // The trigger checks react to crossings. Rising through 0.2 enables the tool and
            // falling below 0.2 disables it. Rising through 0.8 refreshes the ray and then starts
            // the action; otherwise any value of 0.2 or more only refreshes the ray. Falling below
            // 0.8 stops the action. A jump from 0.9 to 0.1 in one frame disables the tool, skips
            // the ray update and still stops the action.
            if (inputAdapter.GetValue((int)InputAdapterBaseClass.ValueNames.Value0) < 0.2f && inputAdapter.GetValueLF((int)InputAdapterBaseClass.ValueNames.Value0) >= 0.2f)
                tool.Enable(false);

            // ray pointer update
            if (inputAdapter.GetValue((int)InputAdapterBaseClass.ValueNames.Value0) >= 0.8f && inputAdapter.GetValueLF((int)InputAdapterBaseClass.ValueNames.Value0) < 0.8f)
                UpdateRayAndStartAction();
            else
            if (inputAdapter.GetValue((int)InputAdapterBaseClass.ValueNames.Value0) >= 0.2f)
                _ = UpdateRay();

            // highlight and action
            if (inputAdapter.GetValue((int)InputAdapterBaseClass.ValueNames.Value0) < 0.8f && inputAdapter.GetValueLF((int)InputAdapterBaseClass.ValueNames.Value0) >= 0.8f)
                tool.StartStopAction(false);

        }

        private void OnMenuOpenEvent(bool flag)
        {
            if (flag)
            {
                // Offset and scale use the controller's x scale, clamped to at least 0.07. At
                // lossyScale.x 0.05 the menu sits 0.4 × 0.07 = 0.028 ahead and is scaled 0.5 ×
                // 0.07 = 0.035 on every axis.
                Vector3 position = transform.lossyScale.x > 0.07f ? transform.position + transform.forward * 0.4f * transform.lossyScale.x : transform.position + transform.forward * 0.4f * 0.07f;
                Quaternion rot = transform.rotation;
                Vector3 scale = transform.lossyScale.x > 0.07f ? menuSize * transform.lossyScale : menuSize * new Vector3(0.07f, 0.07f, 0.07f);

                tool.SetMenuTransform(position, rot, scale, false);
            }
        }

        private async Task UpdateRay()
        {
            await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward));
        }

        private async Task UpdateRayAndStartAction()
        {
            await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward));

            tool.StartStopAction(true, null);
        }
    }
}
