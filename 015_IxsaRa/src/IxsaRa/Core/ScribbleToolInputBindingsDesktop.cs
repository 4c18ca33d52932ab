/*
 * Draws strokes with the mouse on desktop. Pressing the left button enables the tool and clears
 * the previous stroke. Each frame the button is held, a ray is cast from the camera through the
 * cursor and a point is added. Releasing disables the tool, and the clear key wipes the line.
 * Input actions are looked up by name once in Awake.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxsaRa.Core
{
    public class ScribbleToolInputBindingsDesktop : MonoBehaviour
    {
        [HideInInspector]
        public ScribbleTool tool;
        [HideInInspector]
        public GameObject feedbackRayOrigin;
        [HideInInspector]
        public Camera mainCamera;

        private InputAction enableAction;
        private InputAction clearAction;
        private InputAction mouseScreenSpacePosAction;

        void Awake()
        {
            enableAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseButtonLeft", false);
            clearAction = ApplicationManager.instance.ixsaraIA.FindAction("ClearKey", false);
            mouseScreenSpacePosAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos", false);
        }

        void Update()
        {
            if (tool == null || tool.enabled == false)
                return;

            if (enableAction.WasPressedThisFrame())
            {
                tool.Enable(true);
                tool.Clear();
            }
            if (enableAction.WasReleasedThisFrame())
                tool.Enable(false);

            if (clearAction.WasPressedThisFrame())
                tool.Clear();

            if (enableAction.IsPressed())
                AddPoint();
        }

        /// <summary>
        /// As async void, the point is added only after the ray update completes, and Update does
        /// not wait for it. A frame's point may therefore arrive after Update has returned.
        /// </summary>
        private async void AddPoint()
        {
            if (feedbackRayOrigin != null)
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()), null, feedbackRayOrigin.transform.position);
            else
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()));
            tool.AddPoint();
        }
    }
}
