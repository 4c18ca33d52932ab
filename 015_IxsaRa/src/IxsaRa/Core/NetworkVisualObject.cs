/*
 * Exposes visibility, render mode and color override as networked properties. Each property's
 * change callback forwards the value into the IObjectVisualizationManager on the same GameObject.
 * The public setters only push values through SetIfChanged.
 */
using TelneMex;
using UnityEngine;

namespace IxsaRa.Core
{
    public class NetworkVisualObject : NetworkScenegraphObject
    {
        protected IObjectVisualizationManager visualizationManager;

        NetworkProperty<IObjectVisualizationManager.Visibility> visibility;
        NetworkProperty<IObjectVisualizationManager.RenderMode> renderMode;
        NetworkProperty<Color> colorOverride;

        protected override void Awake()
        {
            base.Awake();

            // May be null; the ?. calls then make every property callback a no-op.
            visualizationManager = GetComponent<IObjectVisualizationManager>();

            AddProperty("visibility",
                visibility = new NetworkProperty<IObjectVisualizationManager.Visibility>(v => visualizationManager?.SetVisibility(v)));

            AddProperty("renderMode",
                renderMode = new NetworkProperty<IObjectVisualizationManager.RenderMode>(r => visualizationManager?.SetRenderMode(r),
                    IObjectVisualizationManager.RenderMode.Default));

            // Alpha 0 means no override: (1,0,0,1) tints red, while the default (0,0,0,0) or any
            // zero-alpha color clears the override.
            AddProperty("colorOverride",
                colorOverride = new NetworkProperty<Color>(c => visualizationManager?.SetColorOverride(c.a > 0 ? (Color?)c : null),
                    new Color(0,0,0,0)));
        }

        public void SetVisibility(IObjectVisualizationManager.Visibility visibility)
        {
            this.visibility.SetIfChanged(visibility);
        }

        public void SetRenderMode(IObjectVisualizationManager.RenderMode renderMode)
        {
            this.renderMode.SetIfChanged(renderMode);
        }

        public void SetColorOverride(Color color)
        {
            this.colorOverride.SetIfChanged(color);
        }
    }
}
