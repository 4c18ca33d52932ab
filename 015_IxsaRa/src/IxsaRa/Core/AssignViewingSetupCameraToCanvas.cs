using System;
using UnityEngine;
using IxsaRa.ViewingSetupModule;

namespace IxsaRa.Core
{
    /// <summary>
    /// This class assigns the viewing setup camera to the canvas of the game object. 
    /// It is used to ensure correct perspective rendering of UI elements attached to same game object (e.g., TMP CanvasRenderer).
    /// </summary>
    public class AssignViewingSetupCameraToCanvas : MonoBehaviour
    {
        public Canvas canvas;

        /// <summary>
        /// The listener handles later setups; the direct call covers a setup made before Start ran.
        /// </summary>
        private void Start()
        {
            // call AssignCameraToCanvas whenever a viewing setup is initialized
            IxsaRa.ViewingSetupModule.ViewingSetupManager.instance.viewingSetupInitializedEvent.AddListener(AssignCameraToCanvas);

            // check if viewing setup is already initialized, then call AssignCameraToCanvas
            try
            {
                ViewingSetup viewingSetup = UserManager.instance.GetLocalUser().GetViewingSetup();
                AssignCameraToCanvas(viewingSetup);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Error assigning viewing setup camera to canvas: " + e.Message);
            }
        }

        /// <summary>
        /// Assigns the viewing setup camera to the canvas of the game object.
        /// </summary>
        /// <param name="vs">Viewing setup</param>
        private void AssignCameraToCanvas(ViewingSetup vs)
        {
            // Always uses camera index 0 of the setup.
            Camera camera = vs.GetCameraGO(0).GetComponent<Camera>();
            canvas.worldCamera = camera;
        }
    }
}
