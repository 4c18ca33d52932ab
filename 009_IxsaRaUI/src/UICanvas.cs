/*
 * Shares a canvas's active state and layer as the properties "enabledFlag" and "layerMask".
 * Applying them toggles the GameObject or sets the named layer on it and every descendant.
 * SetRenderMode is applied locally only and switches between world space and screen-space overlay,
 * with the CanvasScaler on only for the overlay.
 */
using UnityEngine;
using UnityEngine.UI;
using TelneMex;
using System;

namespace IxsaRa.UI
{
    public class UICanvas : NetworkUIElement
    {

        // Network properties:
        NetworkProperty<bool> enabledFlag;
        NetworkProperty<String> layerMask;

        protected override void Awake()
        {
            enabledFlag = new NetworkProperty<bool>(ApplyEnableFlag, gameObject.activeSelf);
            // No initial value is passed for the layer name.
            layerMask = new NetworkProperty<string>(ApplyLayerMask);

            AddProperty("enabledFlag", enabledFlag);
            AddProperty("layerMask", layerMask);

            base.Awake();
        }

        public void SetEnableFlag(bool flag)
        {
            enabledFlag.Set(flag);
        }

        private void ApplyEnableFlag(bool flag)
        {
            gameObject.SetActive(flag);
        }

        public void SetRenderMode(RenderMode mode)
        {
            ApplyRenderMode(mode);
        }

        private void ApplyRenderMode(RenderMode mode)
        {
            // Any other mode, such as ScreenSpaceCamera, leaves the Canvas unchanged.
            if (mode == RenderMode.WorldSpace)
            {
                GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
                GetComponent<CanvasScaler>().enabled = false;
            }
            else if (mode == RenderMode.ScreenSpaceOverlay)
            {
                GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                GetComponent<CanvasScaler>().enabled = true;
                GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            }
        }

        public void SetLayerMask(string value)
        {
            layerMask.Set(value);
        }

        void ApplyLayerMask(string value)
        {
            // Recursive walk over Transform children, which include inactive ones, so the whole
            // hierarchy gets the layer that LayerMask.NameToLayer resolves from the name.
            void Traverse(GameObject entry)
            {
                entry.layer = LayerMask.NameToLayer(value);
                foreach (Transform child in entry.transform)
                {
                    Traverse(child.gameObject);
                }
            }

            Traverse(gameObject);
        }
    }
}
