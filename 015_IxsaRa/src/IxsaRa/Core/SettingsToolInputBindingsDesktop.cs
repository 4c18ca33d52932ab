/*
 * Drives a SettingsTool with the mouse. Pressing the left button enables the tool, casts a ray
 * from the camera through the cursor and then starts the tool's action. Holding the button keeps
 * the ray updated, and releasing it disables the tool and stops the action. When the tool opens
 * its menu, the menu is placed in front of the main camera.
 */
using IxsaRa.Core;
using UnityEngine;


using UnityEngine.Events;
using UnityEngine.InputSystem;
using System.Threading.Tasks;
using static IxsaRa.Core.SettingsTool;
using IxsaRa.RayPointer;
using UnityEngine.InputSystem.EnhancedTouch;


using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    public class SettingsToolInputBindingsDesktop : MonoBehaviour
    {
        [HideInInspector] public SettingsTool tool;
        [HideInInspector] public GameObject feedbackRayOrigin;
        [HideInInspector] public Camera mainCamera;

        private InputAction enableAction;
        private InputAction mouseScreenSpacePosAction;

        private float menuSize = 0.5f;

        private void Awake()
        {
            // Both actions are resolved once by name. Update polls the button action, and the ray
            // methods read the cursor position from the second one.
            enableAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseButtonLeft");
            mouseScreenSpacePosAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");
        }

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

            // A disabled tool component makes the mouse inert, even though this binding keeps
            // running.
            if (!tool.enabled)
                return;

            //Enable / Disable Tool with Left Mouse Button
            if (enableAction.WasPressedThisFrame())
                tool.Enable(true);
            // On release, Enable(false) runs before StartStopAction(false) below, within the same
            // frame.
            if (enableAction.WasReleasedThisFrame())
                tool.Enable(false);


            //Update Raycast with Left Mouse Button
            if (enableAction.WasPressedThisFrame())
                _ = UpdateRayAndStartAction();
            else if (enableAction.IsPressed())
                _ = UpdateRay();

            // This runs on release even when the start task from the press has not finished.
            if (enableAction.WasReleasedThisFrame())
                tool.StartStopAction(false);   //StartStopAction(false) can be expensive as touched intractable are evalutated inside
        }


        private void OnMenuOpenEvent(bool flag)
        {
            if (flag)
            {
                //Hover Menu in Front of Camera
                var position = mainCamera.transform.position + mainCamera.transform.forward * 0.6f * mainCamera.transform.lossyScale.x;
                var rotation = mainCamera.transform.rotation;
                var scale = menuSize * mainCamera.transform.lossyScale;
                tool.SetMenuTransform(position, rotation, scale);
            }
        }


        async private Task UpdateRay()
        {
            // feedbackRayOrigin is not set by SettingsToolInitializer. When it is set, only the
            // drawn ray starts at its position, while the hit test still uses the cursor ray.
            if (feedbackRayOrigin != null)
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()), null, feedbackRayOrigin.transform.position);
            else
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()));
        }

        async private Task UpdateRayAndStartAction()
        {
            // StartStopAction(true) waits for the raycast to finish, so any drag, knob, highlight
            // or UI press it starts uses the hit from this press.
            await UpdateRay();
            tool.StartStopAction(true);
        }
    }
}
