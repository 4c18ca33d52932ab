/*
 * Shows SceneManager's scene list as ScenePanel tiles, grouped into sections by the upper-cased
 * first letter of each name, and highlights the tile whose scene belongs to the active room. Tiles
 * are only added when the scene list changes, and the map keyed by SceneReference stops
 * duplicates. The active scene is stored apart from the highlighted panel. This way a room chosen
 * before its scene's tile exists is highlighted once UpdateScenePanels builds that tile. Disabling
 * or logging out empties the view and the map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Database;
using IxsaRa.Core;

namespace IxsaRa.OldUI
{
    public class SceneSelectionScrollView : MonoBehaviour
    {
        public GameObject scenePanelPrefab;

        private ScrollViewManager scrollViewManager;

        /// <summary>
        /// Keyed by the SceneReference object itself, so duplicate detection uses SceneReference's
        /// own equality, not its id.
        /// </summary>
        private Dictionary<SceneReference, GameObject> scenePanelObjs = new Dictionary<SceneReference, GameObject>();

        private ScenePanel activePanel = null;

        /// <summary>
        /// Scene of the active room, or null when no room or no scene id is set. It is kept even
        /// while no tile matches it.
        /// </summary>
        private SceneReference activeSceneReference = null;

        void Awake()
        {
            if (scrollViewManager == null)
            {
                scrollViewManager = GetComponent<ScrollViewManager>();
            }
        }

        void OnEnable()
        {
            AddAllListener();

            if (SceneManager.instance.GetSceneReferenceList().Count > 0)
            {
                // Listeners are attached first and only report later list changes, so the current
                // list is applied here.
                UpdateScenePanels(SceneManager.instance.GetSceneReferenceList());
            }
        }

        void OnDisable()
        {
            RemoveAllListener();

            Clear();
        }

        private void AddAllListener()
        {
            RoomManager.instance.activeRoomDescriptionHasChangedEvent.AddListener(OnActiveRoomDescriptionHasChangedEvent);

            IxsaRa.Core.SceneManager.instance.availableSceneListHasChangedEvent.AddListener(UpdateScenePanels);

            LoginManager.instance.isLoggedIn.AddListener(OnLogout);
        }
        private void RemoveAllListener()
        {
            RoomManager.instance.activeRoomDescriptionHasChangedEvent.RemoveListener(OnActiveRoomDescriptionHasChangedEvent);

            IxsaRa.Core.SceneManager.instance.availableSceneListHasChangedEvent.RemoveListener(UpdateScenePanels);

            LoginManager.instance.isLoggedIn.RemoveListener(OnLogout);
        }

        private void Clear()
        {
            scrollViewManager.DeleteAllSections();

            scenePanelObjs.Clear();
        }

        private void OnLogout(bool login)
        {
            if (!login)
            {
                Clear();
            }
        }

        private void UpdateScenePanels(List<SceneReference> list)
        {
            // Mapped entries are skipped, and scenes missing from a newer list keep their tiles.
            foreach (SceneReference sr in list)
            {
                if (!scenePanelObjs.ContainsKey(sr))
                {
                    GameObject newPanel = GameObject.Instantiate(scenePanelPrefab);

                    string section;
                    // A name "harbor" goes to section "H". An empty name throws
                    // IndexOutOfRangeException and a null name NullReferenceException, and both
                    // are caught, placing the tile in section "".
                    try
                    {
                        section = sr.name[0].ToString().ToUpper();
                    }
                    catch
                    {
                        section = "";
                    }

                    newPanel.GetComponent<ScenePanel>().SetSceneName(sr.name);
                    newPanel.GetComponent<ScenePanel>().SetSceneID(sr.id);

                    newPanel.GetComponent<ScenePanel>().SetImageURL(sr.previewImagePath, sr.id);

                    scrollViewManager.AddPanelToSection(section, newPanel);
                    
                    scenePanelObjs.Add(sr, newPanel);
                    
                    // Only the section that received the tile is re-sorted, using culture-aware
                    // name comparison.
                    scrollViewManager.SortPanelInSection(section, (a, b) =>
                    {
                        return (a.GetComponent<ScenePanel>().GetName().CompareTo(b.GetComponent<ScenePanel>().GetName()));
                    });
                }
            }

            // Re-applied after every list change so that a pending active scene gets highlighted
            // as soon as its tile exists.
            SetActivePanel();

        }

        private void OnActiveRoomDescriptionHasChangedEvent(RoomDescription rd)
        {
            if (rd == null)
            {
                activeSceneReference = null;
            }
            else if (rd.sceneId == null)
            {
                activeSceneReference = null;
            }
            else
            {
                // The lookup result is stored as returned; if it is null, SetActivePanel clears
                // the highlight.
                activeSceneReference = IxsaRa.Core.SceneManager.instance.GetSceneReferenceBySceneID(rd.sceneId);
            }

            SetActivePanel();
        }

        private void SetActivePanel()
        {
            if (activeSceneReference == null)
            {
                if (activePanel != null)
                {
                    activePanel.ButtonIsSelected(false);
                }
                activePanel = null;
                return;
            }

            ScenePanel newActivePanel = null;

            // Linear scan by scene id; the first tile whose id matches wins.
            foreach(GameObject panelObj in scenePanelObjs.Values)
            {
                if(panelObj.GetComponent<ScenePanel>().GetSceneID() == activeSceneReference.id)
                {
                    newActivePanel = panelObj.GetComponent<ScenePanel>();
                    break;
                }
            }

            // When no tile has this scene yet, the old highlight stays until the next call.
            if (newActivePanel == null)
            {
                return;
            }

            if (activePanel != null)
            {
                activePanel.ButtonIsSelected(false);
            }

            activePanel = newActivePanel;
            newActivePanel.ButtonIsSelected(true);
        }
    }

}
