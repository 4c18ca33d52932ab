/*
 * Networked TextMeshPro label that keeps its size, text and font size in three registered network
 * properties. Each property gets an Apply callback that writes the value to the RectTransform or
 * the text component. The public setters only call Set on the matching property and never touch
 * the component themselves.
 */
using UnityEngine;
using TelneMex;
using TMPro;

namespace IxsaRa.OldUI
{
    public class NetworkText : NetworkUIElement
    {
        NetworkProperty<Vector2> dimensions;
        NetworkProperty<string> text;
        NetworkProperty<float> fontSize;

        RectTransform rectTransform;
        TMP_Text textComponent;

        protected override void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            textComponent = GetComponent<TMP_Text>();

            // Starting values come from the current rect and text component, so a freshly spawned
            // label keeps what the prefab shows.
            dimensions = new NetworkProperty<Vector2>(ApplyDimensions, new Vector2(GetComponent<RectTransform>().rect.width, GetComponent<RectTransform>().rect.height));
            text = new NetworkProperty<string>(ApplyText, textComponent.text);
            fontSize = new NetworkProperty<float>(ApplyFontSize, textComponent.fontSize);

            AddProperty("dimensions", dimensions);
            AddProperty("text", text);
            AddProperty("fontSize", fontSize);

            base.Awake();
        }

        protected override void ApplyMenuStyle(MenuStyle style)
        {
        }

        public void SetDimensions(Vector2 vec)
        {
            dimensions.Set(vec);
        }

        void ApplyDimensions(Vector2 vec)
        {
            // sizeDelta equals the visible size only when the anchors meet at one point; with
            // stretched anchors it is added to the anchored area.
            rectTransform.sizeDelta = vec;
        }

        public void SetText(string text)
        {
            // The prefix is needed here because the parameter hides the field of the same name.
            this.text.Set(text);
        }

        void ApplyText(string text)
        {
            this.textComponent.text = text;
        }

        public void SetFontSize(float value)
        {
            fontSize.Set(value);
        }

        void ApplyFontSize(float value)
        {
            textComponent.fontSize = value;
        }
    }
}
