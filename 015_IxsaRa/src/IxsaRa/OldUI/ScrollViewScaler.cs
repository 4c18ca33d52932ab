/*
 * Sizes the cells of every registered GridLayoutGroup from the scroll view's current width,
 * fitting as many columns of at least minPanelWidth as the width allows. The spacing and padding
 * come from the first grid only. Resize runs on enable, when a grid is added or removed, when this
 * rect changes size, and when the scrollbar becomes active, since the scrollbar's width is
 * subtracted only while it is shown.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IxsaRa.Utility;
using System.Collections.Generic;

namespace IxsaRa.OldUI
{
    public class ScrollViewScaler : UIBehaviour
    {
        private RectTransform rectTransformPanel;
        private GameObject scrollBar;
        [Tooltip("width / height")]
        public float panelAspectRatio;
        public float minPanelWidth;
        private float rightSpacing;

        public List<GridLayoutGroup> gridLayouts = new List<GridLayoutGroup>();

        protected override void OnEnable()
        {
            if (rectTransformPanel == null)
            {
                rectTransformPanel = GetComponent<RectTransform>();
            }
            if (scrollBar == null)
            {
                // Inactive children are searched, and the scrollbar's width is read once, here, as
                // the space it takes on the right.
                scrollBar = GetComponentInChildren<Scrollbar>(true).gameObject;
                rightSpacing = scrollBar.GetComponent<RectTransform>().rect.width;
                // An ActiveEvent component on the scrollbar object is required for this listener.
                scrollBar.GetComponent<ActiveEvent>().onEnable.AddListener(Resize);

            }

            Resize();
        }

        /// <summary>
        /// Only the first GridLayoutGroup found in the object's children is tracked.
        /// </summary>
        public void AddGridLayout(GameObject newGrid)
        {
            if (newGrid.GetComponentInChildren<GridLayoutGroup>() == null)
            {
                Debug.Log("No grid layout group found on gameobject " + newGrid.name);
                return;
            }
            this.gridLayouts.Add(newGrid.GetComponentInChildren<GridLayoutGroup>());
            Resize();
        }

        public void RemoveGridLayout(GameObject grid)
        {
            if (grid.GetComponentInChildren<GridLayoutGroup>() == null)
            {
                Debug.Log("No grid layout group found on gameobject " + grid.name);
                return;
            }
            if (gridLayouts.Contains(grid.GetComponentInChildren<GridLayoutGroup>()))
            {
                gridLayouts.Remove(grid.GetComponentInChildren<GridLayoutGroup>());
                Resize();
            }
        }

        /// <summary>
        /// Returns early until OnEnable has cached the rect or while no grid is registered.
        /// </summary>
        private void Resize()
        {
            if (rectTransformPanel == null || gridLayouts.Count == 0)
            {
                return;
            }
            // Example: rect width 1000, padding 10 and 10, constraintCount 4, spacing.x 10,
            // scrollbar shown with width 20 gives 1000-20-30-20 = 930. Mathf.Max keeps a collapsed
            // rect at a width of at least 1.
            float totalW = Mathf.Max(1, rectTransformPanel.rect.width)
                 - gridLayouts[0].padding.left
                 - gridLayouts[0].padding.right
                 - ((gridLayouts[0].constraintCount - 1) * gridLayouts[0].spacing.x)
               - ((scrollBar.activeSelf) ? (rightSpacing) : (0));

            // Whole columns of minPanelWidth that fit: with 930 and 200, (930-130)/200 = 4.
            int panelsPerRow = (int)((totalW - (totalW % minPanelWidth)) / minPanelWidth);

            // Only the first grid's constraint count is changed here; the other grids get only the
            // cell size below.
            this.gridLayouts[0].constraintCount = panelsPerRow;

            // Recomputed because the spacing term depends on the constraint count just set.
            totalW = Mathf.Max(1, rectTransformPanel.rect.width)
                 - gridLayouts[0].padding.left
                 - gridLayouts[0].padding.right
                 - ((gridLayouts[0].constraintCount - 1) * gridLayouts[0].spacing.x)
               - ((scrollBar.activeSelf) ? (rightSpacing) : (0));

            if (panelsPerRow == 0)
            {
                return;
            }
            // Example: 930/4 = 232.5 wide, and with a panelAspectRatio of 1.5 the cells are 155
            // tall.
            float targetPanelWidth = totalW / panelsPerRow;


            foreach (GridLayoutGroup glg in this.gridLayouts)
            {
                glg.cellSize = new Vector2(targetPanelWidth, targetPanelWidth / panelAspectRatio);
            }
        }

        private void OnRectTransformDimensionsChange()
        {
            Resize();
        }


    }
}
