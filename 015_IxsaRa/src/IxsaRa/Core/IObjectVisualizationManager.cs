/*
 * Common contract for changing visibility, render mode, color override and bounding box, whatever
 * geometry backend an object uses.
 */
using UnityEngine;

namespace IxsaRa.Core
{
    public interface IObjectVisualizationManager
    {
        public enum RenderMode { Default, Transparent, Wireframe }
        public enum Visibility { Default, ForceOn, ForceOff }

        void SetVisibility(Visibility v);
        void SetRenderMode(RenderMode r);
        void SetColorOverride(Color? c);
        void EnableBoundingBox(bool b);

        void SaveCurrentAppearanceAsDefault();


    }
}
