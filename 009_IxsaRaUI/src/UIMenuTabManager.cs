/*
 * Runs a set of tab buttons whose active tab is shared over the network as an index into
 * tabButtonList. Clicks take ownership and set that index, and ApplyActiveTabId, the callback
 * given to the property, switches the previous tab off and the new one on. At start the owner
 * opens the saved or the first tab, and disabling the object can store the index in PlayerPrefs
 * for a later run.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TelneMex;
using WebSocketSharp;
using UnityEngine.Events;

namespace IxsaRa.UI
{
    public class UIMenuTabManager : NetworkHierarchyObject
    {
        public List<TabButtton> tabButtonList = new List<TabButtton>();
        public TabButtton activeTab;
        /// <summary>
        /// Holds an index, not a tab, so tabButtonList must be in the same order wherever the index
        /// is applied.
        /// </summary>
        private NetworkProperty<int> activeTabId;
        public bool saveSelection;
        public string tabManagerSaveID;

        protected override void Awake()
        {
            activeTabId=new NetworkProperty<int>(ApplyActiveTabId);
            AddProperty("activeTabId", activeTabId);
            base.Awake();

            for (int i = 0; i < tabButtonList.Count; i++)
            {
                TabButtton tab = tabButtonList[i];
                // The tab is copied into a local inside the loop so each lambda keeps its own
                // button; capturing i would give every listener the final value, equal to the
                // count and out of range.
                tab.gameObject.GetComponent<Button>().onClick.AddListener(()=>SelectTab(tab));
            }            
            // Init runs on the base's registered event, turning every tab off and then only
            // activeTab back on.
            registered.AddListener(Init);
        }

        private void Init()
        {
            foreach (TabButtton tabButtton in tabButtonList)
            {
                tabButtton.DisableTab();
            }
            if (activeTab != null)
            {
                activeTab.EnableTab();
            }
        }
        
        protected override void Start()
        {
            // Only the owning instance picks a start tab, and only when activeTab has not been
            // assigned beforehand.
            if(IsOwnedByMe())
            if (activeTab == null)
            {
                if(!string.IsNullOrEmpty(tabManagerSaveID))
                {
                    // PlayerPrefs.GetInt returns 0 for a missing key, so with nothing saved the
                    // first tab opens; a stored index must still fall inside tabButtonList.
                    StartTab(tabButtonList[PlayerPrefs.GetInt(tabManagerSaveID)],true);
                }
                else
                {
                    StartTab(tabButtonList[0],true);
                }
            }            
            base.Start();
        }

        /// <summary>
        /// With initializationTab false the tab is always claimed; with true, only while no tab is
        /// active. In both cases the matching index is set and every other tab is disabled, and a
        /// tab not in the list leaves the index unchanged while disabling all of them.
        /// </summary>
        public void StartTab(TabButtton tabButtton, bool initializationTab=false)
        {
            if (!initializationTab)
            {
                TakeOwnership();
                for (int i = 0; i < tabButtonList.Count; i++)
                {
                    TabButtton tab = tabButtonList[i];
                    if (tab == tabButtton)
                    {
                        activeTabId.Set(i);
                    }
                    else
                    {
                        tab.DisableTab();
                    }
                }
            }
            else
            {
                if(activeTab==null)
                {
                    TakeOwnership();
                    for (int i = 0; i < tabButtonList.Count; i++)
                    {
                        TabButtton tab = tabButtonList[i];
                        if (tab == tabButtton)
                        {
                            activeTabId.Set(i);
                        }
                        else
                        {
                            tab.DisableTab();
                        }
                    }
                }
            }
        }

        protected override void OnDisable()
        {
            //save stuff        
            if (saveSelection&&!string.IsNullOrWhiteSpace(tabManagerSaveID))
            {
                // Start reads this key back whenever tabManagerSaveID is non-empty, whether or not
                // saveSelection is set.
                PlayerPrefs.SetInt(tabManagerSaveID, activeTabId.Get());
            }
            base.OnDisable();
        }

        private void SelectTab(TabButtton tabButtton)
        {
            // Ownership is taken before the search, even when the tab is not in the list; only the
            // first match is set.
            TakeOwnership();
            for(int i=0; i<tabButtonList.Count; i++)
            {
                if (tabButtonList[i] == tabButtton)
                {
                    activeTabId.SetIfChanged(i);
                    return;
                }
            }
        }
        private void ApplyActiveTabId(int obj)
        {
            Debug.Log("Apply active tab");
            // Example: moving from tab 0 to 2 disables tab 0, enables tab 2 and records tab 2 as
            // activeTab.
            TabButtton newTab = tabButtonList[obj];
            if (activeTab != null)
            {
                activeTab.DisableTab();
            }
            newTab.EnableTab();            
            activeTab = newTab;
        }
    }
}
