using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace IxsaRa.OldUI
{
    /// <summary>
    /// Splits the width left over after the static panels equally among the scaleable panels.
    /// </summary>
    public class MenuScaler : UIBehaviour
    {
        private RectTransform canvasTransform = null;

        public List<RectTransform> scaleablePanels = new List<RectTransform>();

        public List<RectTransform> staticPanels = new List<RectTransform>();

        // Awake is called even if the script is not enabled
        protected override void Awake()
        {
            // if reference to container was not set, assume the component is 
            // attached directly as a parent of the container
            if (canvasTransform == null)
            {
                canvasTransform = GetComponent<RectTransform>();
            }

            OnRectTransformDimensionsChange();
        }

        private void OnRectTransformDimensionsChange()
        {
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
                // A canvas of 1000 with 300 static width and 2 scaleable panels gives each panel
                // 350. Setting sizeDelta equal to the width only holds for panels whose anchors do
                // not stretch horizontally.
                rectTransform.sizeDelta = new Vector2((totalWidth - staticPanelTotalWidth) / scaleablePanels.Count, rectTransform.rect.height);
            }
        }
    }
}
