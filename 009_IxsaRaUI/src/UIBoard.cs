/*
 * Shares a board's size as the "dimensions" property, initialised from the current rect size and
 * applied by writing the RectTransform's sizeDelta.
 */
using UnityEngine;
using UnityEngine.UI;

using TelneMex;

namespace IxsaRa.UI
{
    public class UIBoard : UIText
    {
        NetworkProperty<Vector2> dimensions;
        RectTransform rectTransform;

        protected override void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            dimensions = new NetworkProperty<Vector2>(ApplyDimensions, new Vector2(rectTransform.rect.width, rectTransform.rect.height));
            AddProperty("dimensions", dimensions);
            base.Awake();
        }

        public void SetDimensions(Vector2 vec)
        {
            dimensions.Set(vec);
        }

        void ApplyDimensions(Vector2 vec)
        {
            // sizeDelta equals the rect size only when the anchors coincide; with stretched
            // anchors it is added to the anchored area.
            rectTransform.sizeDelta = vec;
        }
    }
}
