/*
 * Drives a SceneSelectionTool from the left mouse button: a press activates the tool, casts a ray
 * through the cursor and starts the action, holding keeps the ray on the cursor, and a release
 * deactivates the tool and stops the action. The bindings also place the menu in front of the
 * camera whenever the tool reports through menuOpenEvent that it opened. Awake looks the input
 * actions up by name in the shared input asset. Start subscribes to menuOpenEvent, so tool must be
 * assigned before Start runs.
 */
using System.Threading.Tasks;
using UnityEngine;
using IxsaRa.InputSystem;


namespace IxsaRa.Core
{
    /// <summary>
    /// Handles mouse input bindings for the SceneSelectionTool desktop target.
    /// </summary>
    public class SceneSelectionToolInputBindingsDesktop : MonoBehaviour
    {
        /// <summary>
        /// Menu size relative to the camera's world scale, before SceneSelectionTool applies its
        /// own internal factor.
        /// </summary>
        float menuSize = 0.5f;

        [HideInInspector]
        public SceneSelectionTool tool;
        [HideInInspector]
        public GameObject feedbackRayOrigin;
        [HideInInspector]
        public Camera mainCamera;

        private UnityEngine.InputSystem.InputAction enableAction;
        private UnityEngine.InputSystem.InputAction mouseScreenSpacePosAction;

        private void Awake()
        {
            enableAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseButtonLeft");
            mouseScreenSpacePosAction = ApplicationManager.instance.ixsaraIA.FindAction("MouseScreenSpacePos");
        }

        // Start is called before the first frame update
        void Start()
        {
            if(tool == null)
                return;

            tool.menuOpenEvent.AddListener(OnMenuOpenEvent);
        }

        // Update is called once per frame
        void Update()
        {
            if(tool == null)
                return;
            
            if(!tool.enabled)
                return;

            // Activation comes before the ray update, so the tool is already active when the press
            // frame casts its ray and starts the action.
            if(enableAction.WasPressedThisFrame())
                tool.Enable(true);

            if(enableAction.WasReleasedThisFrame())
                tool.Enable(false);

            if(enableAction.WasPressedThisFrame())
                UpdateRayAndStartAction();
            else if(enableAction.IsPressed())
                UpdateRay();

            if(enableAction.WasReleasedThisFrame())
                tool.StartStopAction(false);
        }

        /// <summary>
        /// Method to be added as an action element for the corresponding menuOpenEvent (called when the scene selection tool's menu was opened or closed).
        /// </summary>
        private void OnMenuOpenEvent(bool flag)
        {
            if(flag)
            {
                // Distance and scale follow the camera's world x scale but never drop below 0.07.
                // Example: scale 1 puts the menu 0.6 ahead at size 0.5, while scale 0.02 puts it
                // 0.042 ahead at size 0.035.
                Vector3 spawnPos = mainCamera.transform.lossyScale.x > 0.07f ?  mainCamera.transform.position + mainCamera.transform.forward*0.6f * (mainCamera.transform.lossyScale.x)  
                    : mainCamera.transform.position + mainCamera.transform.forward*0.6f * 0.07f;

                // The menu takes the camera's rotation, and lookAtUser stays false.
                Quaternion spawnRot = mainCamera.transform.rotation;

                Vector3 spawnScale = mainCamera.transform.lossyScale.x >= 0.07f ? menuSize * mainCamera.transform.lossyScale : 
                            menuSize * new Vector3(0.07f,0.07f,0.07f);

                tool.SetMenuTransform(spawnPos, spawnRot, spawnScale);
            }
        }

        #region RayPointer

        private async Task UpdateRay()
        {
            // The feedback origin's position is passed when it is set, otherwise null.
            if(feedbackRayOrigin != null)
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()), null, feedbackRayOrigin.transform.position );
            else
                await tool.AsyncRayUpdate(mainCamera.ScreenPointToRay(mouseScreenSpacePosAction.ReadValue<Vector2>()), null, null );
        }

        private async Task UpdateRayAndStartAction()
        {
            // The action starts only after the ray update has finished.
            await UpdateRay();
            tool.StartStopAction(true);
        }

        #endregion
    }
}
