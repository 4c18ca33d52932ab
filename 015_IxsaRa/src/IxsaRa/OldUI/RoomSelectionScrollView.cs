/*
 * Mirrors RoomManager's available rooms as RoomPanel tiles in one ScrollViewManager section, keyed
 * by room id, and highlights the tile of the active room. OnEnable subscribes to the add, update,
 * delete and active-room events before building tiles for the rooms already listed. The
 * duplicate-id check in AddRoomPanel keeps the two paths from creating a tile twice. Each add,
 * update or removal re-sorts the tiles by room name. Disabling, or a logged-out event, empties the
 * view and the id map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using IxsaRa.Core;
using IxsaRa.Database;

namespace IxsaRa.OldUI
{
    public class RoomSelectionScrollView : MonoBehaviour
    {
        private ScrollViewManager scrollView;

        public GameObject roomPanelPrefab;
        /// <summary>
        /// Maps room id to tile object; it is the only record of which rooms have tiles and backs
        /// duplicate checks, updates, removal and highlighting.
        /// </summary>
        private Dictionary<string, GameObject> roomPanelObjs = new Dictionary<string, GameObject>();

        private string defaultRoomSection = "Available Rooms";

        private RoomPanel activePanel = null;

        void Awake()
        {
            if(scrollView == null)
            {
                scrollView = GetComponent<ScrollViewManager>();
            }
        }

        void OnEnable()
        {
            AddAllListener();

            // The listeners only see later changes, so the rooms already listed are turned into
            // tiles here.
            if (RoomManager.instance.GetAvailableRoomDescriptions().Count > 0)
            {
                foreach(RoomDescription rd in RoomManager.instance.GetAvailableRoomDescriptions())
                {
                    AddRoomPanel(rd);
                }
            }
        }

        void OnDisable()
        {
            RemoveAllListener();
            
            Clear();
        }

        private void AddAllListener()
        {
            RoomManager.instance.roomAddedEvent.AddListener(AddRoomPanel);
            RoomManager.instance.roomUpdatedEvent.AddListener(UpdateRoomPanel);
            RoomManager.instance.roomDeletedEvent.AddListener(RemoveRoomPanel);

            RoomManager.instance.activeRoomDescriptionHasChangedEvent.AddListener(SetActivePanel);

            // The bool carries the login state, and OnLogout acts only when it is false.
            LoginManager.instance.isLoggedIn.AddListener(OnLogout);
        }
        private void RemoveAllListener()
        {
            RoomManager.instance.roomAddedEvent.RemoveListener(AddRoomPanel);
            RoomManager.instance.roomUpdatedEvent.RemoveListener(UpdateRoomPanel);
            RoomManager.instance.roomDeletedEvent.RemoveListener(RemoveRoomPanel);

            RoomManager.instance.activeRoomDescriptionHasChangedEvent.RemoveListener(SetActivePanel);

            LoginManager.instance.isLoggedIn.RemoveListener(OnLogout);
        }

        private void Clear()
        {
            // After this the map is empty, so a later AddRoomPanel for a known id builds a fresh
            // tile.
            scrollView.DeleteAllSections();

            roomPanelObjs.Clear();
        }


        private void AddRoomPanel(RoomDescription newRoom)
        {
            // A room that already has a tile is ignored here rather than refreshed; changes reach
            // it through UpdateRoomPanel.
            if (roomPanelObjs.ContainsKey(newRoom.id))
            {
                return;
            }
            GameObject newPanel = GameObject.Instantiate(roomPanelPrefab);

            RoomPanel newPanelRoomPanel = newPanel.GetComponent<RoomPanel>();

            newPanelRoomPanel.SetRoomName(newRoom.name);
            newPanelRoomPanel.SetRoomID(newRoom.id);
            newPanelRoomPanel.SetUsers(newRoom.numUsers.ToString());

            // The scene id is used as the image cache name.
            newPanelRoomPanel.SetImageURL(newRoom.teaserImageUrl, newRoom.sceneId);

            roomPanelObjs.Add(newRoom.id, newPanel);

            scrollView.AddPanelToSection(defaultRoomSection, newPanel);
            // Re-sorts after every insert using culture-aware string comparison of the room names,
            // so the list stays alphabetical.
            scrollView.SortPanelInAllSections((a, b) =>
            {
                return (a.GetComponent<RoomPanel>().GetName().CompareTo(b.GetComponent<RoomPanel>().GetName()));
            });
        }

        private void UpdateRoomPanel(RoomDescription updateRoom)
        {
            // Updates for rooms without a tile are dropped and do not create one.
            if (!roomPanelObjs.ContainsKey(updateRoom.id))
            {
                return;
            }

            RoomPanel updatePanel = roomPanelObjs[updateRoom.id].GetComponent<RoomPanel>();

            updatePanel.SetRoomName(updateRoom.name);
            updatePanel.SetUsers(updateRoom.numUsers.ToString());

            updatePanel.SetImageURL(updateRoom.teaserImageUrl, updateRoom.sceneId);

            scrollView.SortPanelInAllSections((a, b) =>
            {
                return (a.GetComponent<RoomPanel>().GetName().CompareTo(b.GetComponent<RoomPanel>().GetName()));
            });
        }

        private void RemoveRoomPanel(RoomDescription removeRoom)
        {
            if (!roomPanelObjs.ContainsKey(removeRoom.id))
            {
                return;
            }
            GameObject removeObj = roomPanelObjs[removeRoom.id];

            // The map entry is removed before the object is destroyed, so later events for this id
            // find no tile. Unity carries out the Destroy at the end of the frame.
            roomPanelObjs.Remove(removeRoom.id);

            GameObject.Destroy(removeObj);

            scrollView.SortPanelInAllSections((a, b) =>
            {
                return (a.GetComponent<RoomPanel>().GetName().CompareTo(b.GetComponent<RoomPanel>().GetName()));
            });
        }

        private void SetActivePanel(RoomDescription rd)
        {
            // A null description means no room is active, so the previous highlight is removed and
            // forgotten.
            if (rd == null)
            {
                if (activePanel != null)
                {
                    activePanel.ButtonIsSelected(false);
                }
                activePanel = null;
                return;
            }
            
            if(rd.id == null)
            {
                return;
            }
            // A null id or an id without a tile leaves the current highlight unchanged.
            if (!roomPanelObjs.ContainsKey(rd.id))
            {
                return;
            }

            RoomPanel newActivePanel = roomPanelObjs[rd.id].GetComponent<RoomPanel>();
            if(activePanel != null)
            {
                activePanel.ButtonIsSelected(false);
            }

            activePanel = newActivePanel;
            newActivePanel.ButtonIsSelected(true);
        }

        private void OnLogout(bool login)
        {
            // Listeners stay registered after logout, so rooms announced after a new login are
            // added again.
            if (!login)
            {
                Clear();
            }
        }
    }
}
