/*
 * Provides the plain pointer tool, which supports dragging both scene objects and UI objects and
 * shows the pointer icon. It stops a running action whenever a non-null POI becomes active.
 */
using UnityEngine;
using IxsaRa.POI;

namespace IxsaRa.Core
{
    public class RayPointerTool : ToolBaseClass
    {
        public override void Awake()
        {
            base.Awake();

            // Capabilities
            sceneObjectDraggingSupport = true;
            uiObjectDraggingSupport = true;

            // default tool icon
            iconPath = "Textures/Icons/pointer";
        }

        // Initialize
        void Start()
        {
            ApplicationManager.instance.activePOIChangedEvent.AddListener(OnActivePOIChangedEvent);
        }

        private void OnActivePOIChangedEvent(POI.POI poi)
        {
            // A null POI leaves any running action untouched.
            if(poi != null)
            {
                if(actionFlag)
                {
                    // Stop Action
                    base.StartStopAction(false);
                }
            }
        }
    }
}
