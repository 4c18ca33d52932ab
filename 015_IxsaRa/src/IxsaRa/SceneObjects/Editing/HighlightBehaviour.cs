/*
 * Highlights whatever object an EditableBehaviour targets, tinting it transparently with
 * highlightColor and showing its bounding box; each effect is switched by a serialized flag. On
 * each target change the previous target's highlight is cleared first. Only then is the
 * visualization manager looked up among the new target's children, so this component highlights
 * one object at a time.
 */
using UnityEngine;
using IxsaRa.UI;
using IxsaRa.Core;

namespace IxsaRa.SceneObjects.Editing
{
    public class HighlightBehaviour : MonoBehaviour
    {
        public Color highlightColor = new Color(1.0f, 1.0f, 0.0f, 0.5f);

        [SerializeField]
        protected bool colorize = true;
        [SerializeField]
        protected bool showBoundingBox = true;

        public EditableBehaviour editableBehaviour;

        private IObjectVisualizationManager objectVisualizationManager;

        void OnEnable()
        {
            editableBehaviour.targetUpdatedEvent.AddListener(OnTargetUpdatedEvent);
        }

        void OnDisable()
        {
            editableBehaviour.targetUpdatedEvent.RemoveListener(OnTargetUpdatedEvent);
        }

        private void OnTargetUpdatedEvent(TelneMex.PropertyObject propertyObject)
        {
            if (propertyObject == null)
            {
                // The old target's manager reference is kept, so this call only clears that
                // target.
                this.EnableObjectHighlight(false);
                return;
            }

            // The highlight on any previous target is cleared, and the manager is looked up from
            // the new target.
            this.EnableObjectHighlight(false);
            objectVisualizationManager = propertyObject.GetComponentInChildren<IObjectVisualizationManager>();

            this.EnableObjectHighlight(true);
        }

        private void EnableObjectHighlight(bool flag)
        {
            // A target with no IObjectVisualizationManager among its children gets no highlight.
            if (objectVisualizationManager == null)
            {
                return;
            }

            if (flag)
            {
                if (colorize)
                {
                    objectVisualizationManager.SetRenderMode(IObjectVisualizationManager.RenderMode.Transparent);
                    objectVisualizationManager.SetColorOverride(highlightColor);
                }

                if (showBoundingBox)
                {
                    objectVisualizationManager.EnableBoundingBox(true);
                }
            }
            else
            {
                // Clearing resets the render mode and hides the box whatever the two flags say.
                objectVisualizationManager.SetRenderMode(IObjectVisualizationManager.RenderMode.Default);
                objectVisualizationManager.EnableBoundingBox(false);
            }
        }
    }

}
