/*
 * Shows or hides one tab: EnableTab activates menuPanel and every object in panels and marks the
 * UIButton on this object SELECTED. DisableTab deactivates them and returns the button to NORMAL.
 * Every reference is null-checked, so a tab may have any subset of them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using IxsaRa.UI;

namespace IxsaRa.UI {
    public class TabButtton : MonoBehaviour
    {

        public GameObject menuPanel;
        public List<GameObject> panels;

        void Awake()
        {
        }

        // Update is called once per frame
        void Update()
        {

        }

        public void DisableTab()
        {
            if (menuPanel != null)
            {
                menuPanel.SetActive(false);
            }
            if(panels != null)
            {
                foreach (var item in panels)
                {
                    item.SetActive(false);
                }
            }
            // SetItemState takes ownership of the button before changing its state, so the new
            // color is applied through the button's itemState property.
            if (GetComponent<UIButton>() != null)
            {
                GetComponent<UIButton>().SetItemState(UIButton.ItemState.NORMAL);
            }
        }

        public void EnableTab()
        {
            if (menuPanel != null)
            {
                menuPanel.SetActive(true);
            }
            if (panels != null)
            {
                foreach (var item in panels)
                {
                    item.SetActive(true);
                }
            }

            if (GetComponent<UIButton>() != null)
            {
                GetComponent<UIButton>().SetItemState(UIButton.ItemState.SELECTED);
            }
        }
    }
}
