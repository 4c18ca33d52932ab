/*
 * Shows a text panel whose visibility, layer, text, font size and panel colour are each held in a
 * NetworkProperty built with the matching Apply method as its callback. The public Set methods
 * pass values to these properties, while the Apply methods change the scene objects; render mode
 * is applied directly and is not held in a property.
 */
using UnityEngine;


using TelneMex;

using UnityEngine.UI;
using TMPro;

namespace IxsaRa.OldUI
{
    public class NetworkTextDisplay : NetworkUIElement
    {
        private NetworkProperty<bool> enabledFlag;
        private NetworkProperty<string> layerMask;
        private NetworkProperty<string> text;
        private NetworkProperty<float> fontSize;
        private NetworkProperty<Color> panelColor;

        private Image image;
        private TMP_Text textComponent;

        /// <summary>
        /// The image and text components are found first because three properties take the current
        /// text, font size and colour as start values. All five properties are registered under
        /// string keys before base.Awake runs.
        /// </summary>
        protected override void Awake()
        {
            image = GetComponentInChildren<Image>();
            textComponent = GetComponentInChildren<TMP_Text>();

            enabledFlag = new NetworkProperty<bool>(ApplyEnabledFlag);
            layerMask = new NetworkProperty<string>(ApplyLayerMask);
            text = new NetworkProperty<string>(ApplyText, textComponent.text);
            fontSize = new NetworkProperty<float>(ApplyFontSize, textComponent.fontSize);
            panelColor = new NetworkProperty<Color>(ApplyPanelColor, image.color);

            AddProperty("enabledFlag", enabledFlag);
            AddProperty("layerMask", layerMask);
            AddProperty("text", text);
            AddProperty("fontSize", fontSize);
            AddProperty("panelColor", panelColor);

            base.Awake();
        }

        /// <summary>
        /// The style's background colour goes through SetPanelColor, so it is stored in the
        /// panelColor property like any other colour change.
        /// </summary>
        protected override void ApplyMenuStyle(MenuStyle style)
        {
            this.menuStyle = style;
            SetPanelColor(menuStyle.backgroundColor);
        }

        public void SetEnabledFlag(bool flag)
        {
            enabledFlag.Set(flag);
        }
        private void ApplyEnabledFlag(bool flag)
        {
            // Switches the whole object, so a disabled display hides together with all its
            // children.
            this.gameObject.SetActive(flag);
        }

        public void SetRenderMode(RenderMode mode)
        {
            ApplyRenderMode(mode);
        }
        /// <summary>
        /// Only WorldSpace and ScreenSpaceOverlay are handled, and other modes leave the canvas
        /// unchanged. World space turns the canvas scaler off; overlay turns it on and scales with
        /// screen size.
        /// </summary>
        private void ApplyRenderMode(RenderMode mode)
        {
            if (mode == RenderMode.WorldSpace)
            {
                GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
                (GetComponent<CanvasScaler>()).enabled = false;                
            }
            else if (mode == RenderMode.ScreenSpaceOverlay)
            {
                GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                (GetComponent<CanvasScaler>()).enabled = true;
                GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            }
        }

        public void SetPanelColor(Color color)
        {
            panelColor.Set(color);
        }
        private void ApplyPanelColor(Color color)
        {
            GetComponentInChildren<Image>().color = color;
        }

        public void SetLayerMask(string value)
        {
            layerMask.Set(value);
        }
        /// <summary>
        /// Gives this object and every descendant the layer named by value, looking the name up
        /// again at each level; LayerMask.NameToLayer returns -1 for a name that is not defined.
        /// </summary>
        private void ApplyLayerMask(string value)
        {
            void Traverse(GameObject entry)
            {
                entry.layer = LayerMask.NameToLayer(value);
                foreach (Transform child in entry.transform)
                {
                    Traverse(child.gameObject);
                }
            };

            Traverse(this.gameObject);
        }
        public void SetText(string text)
        {
            this.text.Set(text);
        }
        private void ApplyText(string text)
        {
            textComponent.text = text;
        }

        public void SetFontSize(float value)
        {
            fontSize.Set(value);
        }
        private void ApplyFontSize(float value)
        {
            textComponent.fontSize = value;
        }

    }
}
