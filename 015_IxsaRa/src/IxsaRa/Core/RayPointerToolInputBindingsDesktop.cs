/*
 * Drives a RayPointerTool from the left mouse button every frame. A press activates the tool,
 * casts a ray from the camera through the cursor and then starts the tool's action. While the
 * button is held, the ray keeps following the cursor. A release deactivates the tool and stops the
 * action. The tool, camera and optional feedback origin are public fields that another component
 * fills in. Awake looks the two input actions up by name in the application's shared input asset,
 * so ApplicationManager.instance must exist when this component wakes.
 */
using System.Threading.Tasks;
using UnityEngine;
using IxsaRa.InputSystem;


namespace IxsaRa.Core
{
    /// <summary>
    /// Handles mouse input bindings for the RayPointerTool desktop target.
    /// </summary>
    public class RayPointerToolInputBindingsDesktop : MonoBehaviour
    {
        [HideInInspector]
        public RayPointerTool tool;
        [HideInInspector]
        public GameObject feedbackRayOrigin;
        [HideInInspector]
        public Camera mainCamera;

        /// <summary>
        /// Update reads both actions every frame, so each name looked up in Awake has to resolve to
        /// an action.
        /// </summary>
        private UnityEngine.InputSystem.InputAction enableAction;
        private UnityEngine.InputSystem.InputAction mouseScreenSpacePosAction;

        private void Awake()
        {
            enableAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseButtonLeft");
            mouseScreenSpacePosAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");
        }

        // Update is called once per frame
        void Update()
        {
            if(tool == null)
                return;
            
            // tool.enabled is the component switch, while Enable(bool) below is the tool's own
            // activation; a switched-off tool component ignores all mouse input.
            if(!tool.enabled)
                return;

            if(enableAction.WasPressedThisFrame())
                tool.Enable(true);

            if(enableAction.WasReleasedThisFrame())
                tool.Enable(false);

            // On the press frame the ray is cast first and the action starts only after it; on
            // later held frames only the ray moves.
            if(enableAction.WasPressedThisFrame())
                UpdateRayAndStartAction();
            else if(enableAction.IsPressed())
                UpdateRay();

            if(enableAction.WasReleasedThisFrame())
                tool.StartStopAction(false);
        }

        private async Task UpdateRay()
        {
            // With a feedback origin the ray still comes from the cursor, and the origin's world
            // position is passed as the third argument.
            if(feedbackRayOrigin != null)
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()), null, feedbackRayOrigin.transform.position );
            else
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()), null, null );
        }

        private async Task UpdateRayAndStartAction()
        {
            if(feedbackRayOrigin != null)
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()), null, feedbackRayOrigin.transform.position );
            else
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()), null, null);

            tool.StartStopAction(true);
        }
    }
}
