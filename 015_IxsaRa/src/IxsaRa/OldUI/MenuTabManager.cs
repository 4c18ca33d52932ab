/*
 * Builds one tab button per panel in tabPanelList and shows one panel at a time. Start creates the
 * buttons, then selects a tab: the index saved in PlayerPrefs when saveSelection is on, otherwise
 * an activeTab set beforehand, otherwise the first tab. Clicking a button calls SelectTab, which
 * hides the previous panel, restores the previous button's colors, and shows and tints the new
 * one. OnDisable stores the active panel's index under tabManagerSaveID for the next Start.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Linq;
using TMPro;
using IxsaRa.Utility;

namespace IxsaRa.OldUI
{
    /// <summary>
    /// Manages a list of tab panel prefabs
    /// </summary>
    public class MenuTabManager : UIBehaviour
    {
        /// <summary>
        /// Maps each created button to its panel. Keys and Values enumerate in matching order, so
        /// an index into one list names the same tab in the other.
        /// </summary>
        private Dictionary<GameObject, GameObject> buttonsAndPanels = new Dictionary<GameObject, GameObject>();

        public List<GameObject> tabPanelList = new List<GameObject>();

        public GameObject tabButtonPrefab;

        public GameObject activeTab;

        public bool saveSelection = false;

        public string tabManagerSaveID;

        public int tabTextFontSize = 80;

        public Color tabButtonTextColorSelectedState;

        public Color tabButtonTextColorDeselectedState;

        protected override void Start()
        {
            foreach (GameObject tabPanel in tabPanelList)
            {
                AddTabButton(tabPanel);
            }

            List<GameObject> tabButtonsList = buttonsAndPanels.Keys.ToList();

            if (saveSelection && !string.IsNullOrWhiteSpace(tabManagerSaveID) && PlayerPrefs.HasKey(tabManagerSaveID))
            {
                Debug.Log("Menu Tab Index: " + tabButtonsList.Count + " " + PlayerPrefs.GetInt(tabManagerSaveID));

                // A stored value is used only if it indexes an existing button. With three tabs, a
                // stored 5, or the -1 written when no tab was active, falls back to the first tab.
                if (tabButtonsList.Count > PlayerPrefs.GetInt(tabManagerSaveID) && PlayerPrefs.GetInt(tabManagerSaveID) != -1)
                {
                    SelectTab(tabButtonsList[PlayerPrefs.GetInt(tabManagerSaveID)]);
                }
                else
                {
                    SelectTab(tabButtonsList[0]);
                }
            }
            else
            {
                // Without saved state, an activeTab set before Start is kept by finding its
                // panel's index and selecting the button at that index.
                if (activeTab == null)
                {
                    if (buttonsAndPanels.Count > 0)
                    {
                        SelectTab(tabButtonsList[0]);
                    }
                }
                else
                {
                    SelectTab(tabButtonsList[buttonsAndPanels.Values.ToList().IndexOf(activeTab)]);
                }
            }
        }

        protected override void OnDisable()
        {
            // IndexOf gives -1 when activeTab is not one of the panels, and that -1 is what gets
            // stored.
            if (saveSelection && !string.IsNullOrWhiteSpace(tabManagerSaveID))
            {
                PlayerPrefs.SetInt(tabManagerSaveID, buttonsAndPanels.Values.ToList().IndexOf(activeTab));
            }
        }

        public void AddTabButton(GameObject tabPanel)
        {
            GameObject _button = Instantiate(tabButtonPrefab);
            // worldPositionStays false keeps the prefab's local layout under this object.
            _button.transform.SetParent(this.transform, false);

            // Every new button starts in the deselected text color; SelectTab switches the chosen
            // one.
            _button.GetComponentInChildren<TMP_Text>().color = tabButtonTextColorDeselectedState;

            TextMeshProUGUI _buttonText = _button.GetComponentInChildren<TextMeshProUGUI>();

            // Panels without a MenuTab keep their own name as the label, with the default font
            // size and icon. They are not hidden here, nor by SelectTab.
            if (tabPanel.GetComponent<MenuTab>() != null)
            {
                _buttonText.text = tabPanel.GetComponent<MenuTab>().tabName;
                _buttonText.fontSize = tabTextFontSize;

                Image _buttonIconImage = _button.transform.Find("Image").GetComponent<Image>();
                if (tabPanel.GetComponent<MenuTab>().tabIcon == null)
                {
                    _buttonIconImage.enabled = false;
                }
                else
                {
                    _buttonIconImage.sprite = tabPanel.GetComponent<MenuTab>().tabIcon;

                    // get left by width of button icon and its left offset times two
                    float left = _buttonIconImage.GetComponent<RectTransform>().rect.width + _buttonIconImage.GetComponent<RectTransform>().offsetMin.x * 2f;
                    _buttonText.GetComponent<RectTransform>().SetLeft(left);
                }
                // MenuTab panels start hidden until they are selected.
                tabPanel.GetComponent<MenuTab>().DisableTab();
            }
            else
            {
                _buttonText.text = tabPanel.name;
            }

            // use lambda expression because listener cannot take any parameters
            _button.GetComponent<Button>().onClick.AddListener(() => { SelectTab(_button); });

            // Each button is a new object, so Add never meets a duplicate key.
            buttonsAndPanels.Add(_button, tabPanel);
        }

        /// <summary>
        /// Select a tab using its corresponding button as a parameter.
        /// </summary>
        /// <param name="button">Specific tab button selected by the user</param>
        private void SelectTab(GameObject button)
        {
            // SelectTab is only called with buttons created by AddTabButton, so the lookup finds
            // the key.
            GameObject panel = buttonsAndPanels[button];

            if (panel != null)
            {
                if (activeTab != null)
                {
                    if (activeTab.GetComponent<MenuTab>() != null)
                    {
                        activeTab.GetComponent<MenuTab>().DisableTab();
                    }
                    // The previous panel's Image and its button are reset to the prefab button's
                    // color, and that button's text to the deselected color.
                    activeTab.GetComponent<Image>().color = tabButtonPrefab.GetComponent<Image>().color;

                    // The previous button is found from the panel's index in Values, read at the
                    // same index in Keys.
                    var checkButton = buttonsAndPanels.Keys.ToList()[buttonsAndPanels.Values.ToList().IndexOf(activeTab)];
                    checkButton.GetComponent<Image>().color = tabButtonPrefab.GetComponent<Image>().color;
                    checkButton.GetComponentInChildren<TMP_Text>().color = tabButtonTextColorDeselectedState;
                }

                // Only MenuTab panels are shown and tint their button with tabColor. Every
                // selected button, MenuTab or not, gets the selected text color.
                activeTab = panel;
                MenuTab menuTab = activeTab.GetComponent<MenuTab>();
                if (menuTab != null)
                {
                    menuTab.EnableTab();
                    button.GetComponent<Image>().color = menuTab.tabColor;
                }
                button.GetComponentInChildren<TMP_Text>().color = tabButtonTextColorSelectedState;
            }
        }
    }
}
