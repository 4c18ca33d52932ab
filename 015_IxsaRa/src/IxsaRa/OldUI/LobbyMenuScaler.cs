/*
 * Keeps each listed scalable panel as wide as the space the static panels leave free, recomputed
 * in Start and whenever this RectTransform's size changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace IxsaRa.OldUI
{
    public class LobbyMenuScaler : UIBehaviour
    {
        private RectTransform canvasTransform = null;

        public List<RectTransform> scaleablePanels = new List<RectTransform>();

        public List<RectTransform> staticPanels = new List<RectTransform>();

        protected override void Start()
        {
            // if reference to container was not set, assume the component is 
            // attached directly as a parent of the container
            if (canvasTransform == null)
            {
                canvasTransform = GetComponent<RectTransform>();
            }

            OnRectTransformDimensionsChange();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            // This can run before Start has set canvasTransform; the check skips that call.
            if (canvasTransform == null)
                return;

            var totalWidth = canvasTransform.rect.width;

            float staticPanelTotalWidth = 0f;

            foreach(RectTransform rectTransform in staticPanels)
            {
                staticPanelTotalWidth += rectTransform.rect.width;
            }

            foreach(RectTransform rectTransform in scaleablePanels)
            {
                // Each scalable panel gets the whole remaining width, not a share. With a
                // 1000-wide canvas and static panels 200 and 100 wide, every scalable panel is set
                // to 700. Height keeps its current value. sizeDelta equals the size only when the
                // panel's anchors do not stretch.
                rectTransform.sizeDelta = new Vector2((totalWidth - staticPanelTotalWidth), rectTransform.rect.height);
            }
        }
    }
}
