/*
 * Controls a plain mesh object by toggling every MeshRenderer beneath it. Default and ForceOn
 * visibility enable the renderers and ForceOff disables them. A color override writes _Color into
 * each renderer's material. Render mode only logs, and saving the appearance or enabling a
 * bounding box does nothing.
 */
using UnityEngine;

namespace IxsaRa.Core
{
    public class DefaultTrimeshVisualizationManager : MonoBehaviour, IObjectVisualizationManager
    {

        public void SetVisibility(IObjectVisualizationManager.Visibility v)
        {
            void Apply(bool f)
            {
                foreach (var mr in GetComponentsInChildren<MeshRenderer>())
                    mr.enabled = f;
            }

            if (v == IObjectVisualizationManager.Visibility.Default || v == IObjectVisualizationManager.Visibility.ForceOn)
                Apply(true);
            else if (v == IObjectVisualizationManager.Visibility.ForceOff)
                Apply(false);
        }

        public void SetRenderMode(IObjectVisualizationManager.RenderMode r)
        {
            Debug.Log("TODO set RenderMode: " + gameObject.name + " -> " + r);
        }

        public void SetColorOverride(Color? color)
        {
            // A null color changes nothing, so earlier tints stay in place.
            if (color != null)
            {
                foreach (var mr in GetComponentsInChildren <MeshRenderer>())
                {
                    mr.material.SetColor("_Color", color.Value);
                }
            }
        }

        public void SaveCurrentAppearanceAsDefault() { }

        public void EnableBoundingBox(bool flag) { }
    }
}
