using IxsaRa.Core;
using UnityEngine;


using UnityEngine.Events;
using UnityEngine.InputSystem;
using System.Threading.Tasks;
using static IxsaRa.Core.SettingsTool;
using IxsaRa.RayPointer;
using UnityEngine.InputSystem.EnhancedTouch;


using IxsaRa.InputSystem;

using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    /// <summary>
    /// Headset-controller bindings driven by the analog trigger: 0.2 shows the ray, 0.8 clicks.
    /// "LF" values are compared as the previous frame, giving the edge crossings.
    /// </summary>
    public class SettingsToolInputBindingsHMD : MonoBehaviour
    {
        [HideInInspector] public InputAdapterBaseClass inputAdapter;
        [HideInInspector] public SettingsTool tool;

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

            if (!tool.enabled)
                return;


            //Deactivate the Tool (close menu)
            if (inputAdapter.GetButtonStateDown((int)HMDButtons.Menu))
                tool.Enable(false);

            //Skip while the menu button is held
            if (inputAdapter.GetButtonState((int)HMDButtons.Menu))
                return;


            //Enable
            if (inputAdapter.GetValue((int)HMDIO.Trigger) >= 0.2f && inputAdapter.GetValueLF((int)HMDIO.Trigger) < 0.2f)
                tool.Enable(true);

            //Disable
            if (inputAdapter.GetValue((int)HMDIO.Trigger) < 0.2f && inputAdapter.GetValueLF((int)HMDIO.Trigger) >= 0.2f)
            {
                tool.Enable(false);
            }

            //Hit
            if (inputAdapter.GetValue((int)HMDIO.Trigger) >= 0.8f && inputAdapter.GetValueLF((int)HMDIO.Trigger) < 0.8f)
                _ = UpdateRayAndStartAction();
            else if (inputAdapter.GetValue((int)HMDIO.Trigger) >= 0.2f)
                // below the hit threshold, but still over the pose ray threshold
                _ = UpdateRay();

            //Unhit
            if (inputAdapter.GetValue((int)HMDIO.Trigger) < 0.8f && inputAdapter.GetValueLF((int)HMDIO.Trigger) >= 0.8f)
                tool.StartStopAction(false);   //StartStopAction(false) can be expensive as touched intractable are evalutated inside
        }

        private void OnMenuOpenEvent(bool flag)
        {
            if (flag)
            {
                //Hover Menu in Front of Controller
                var position = transform.position + transform.forward * 0.4f * transform.lossyScale.x;
                var rotation = transform.rotation;
                var scale = menuSize * transform.lossyScale;
                tool.SetMenuTransform(position, rotation, scale);
            }
        }

        async private Task UpdateRay()
        {
            await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward));
        }

        async private Task UpdateRayAndStartAction()
        {
            await tool.AsyncRayUpdate(new Ray(transform.position, transform.forward));
            tool.StartStopAction(true);
        }
    }
}
