/*
 * Networked scroll view that keeps its panel size in a shared "dimensions" property, wraps the
 * local transform of its "Content" descendant for the network, and takes ownership of the object
 * when this client starts dragging it. Awake registers the property before calling the base Awake.
 */
using UnityEngine;
using TelneMex;
using UnityEngine.EventSystems;
using IxsaRa.Utility;

namespace IxsaRa.OldUI
{
    public class NetworkScrollView : NetworkUIElement, IBeginDragHandler
    {
        NetworkProperty<Vector2> dimensions;
        RectTransform rectTransform;

        GameObject contentObject;
        BasicNetworkLocalTransform scrollContentPos;

        protected override void Awake()
        {
            rectTransform = GetComponent<RectTransform>();

            // The starting value is the rect's current width and height, so the view keeps its
            // laid-out size until SetDimensions is called.
            dimensions = new NetworkProperty<Vector2>(ApplyDimensions, new Vector2(GetComponent<RectTransform>().rect.width, GetComponent<RectTransform>().rect.height));

            // Awake needs a descendant named "Content", because its transform is wrapped on the
            // next lines.
            contentObject = Utility.Utility.FindRecursive(this.gameObject, "Content");

            AddProperty("dimensions", dimensions);
            scrollContentPos = new BasicNetworkLocalTransform(contentObject.transform);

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
            // SetSizeWithCurrentAnchors sets the actual width and height whatever the anchors are,
            // unlike writing sizeDelta directly.
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, vec.x);
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, vec.y);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if(!this.IsOwnedByMe())
            {
                TakeOwnership();
            }
        }

    }
}
