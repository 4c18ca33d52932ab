/*
 * Keeps a local list of room descriptions fed by the room server connection's added, changed and
 * removed callbacks, tracks which of them is active, and starts sessions in a room. Start routes
 * the server callbacks into AddAvailableRoom, UpdateAvailableRoom and RemoveAvailableRoom, which
 * keep the list unique by id and raise the public Unity events; Awake has already hooked three of
 * those events to ApplicationStartControl. Selecting a room stores it and raises the change event.
 * Creating a room goes through the database, whose callback then joins it by pointing the network
 * connection at the room URL plus an access token and switching the session state to SCENE.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Events;
using TelneMex;
using IxsaRa.Core;
using IxsaRa.Database;

namespace IxsaRa
{
    /// <summary>
    /// Scene singleton: the first instance stays in instance, and any later one removes its own
    /// component in Awake.
    /// </summary>
    public class RoomManager : MonoBehaviour
    {
        [SerializeField]
        private GameObject networkConnection;
        [SerializeField]
        private Database.Database database;

        // Room server connection
        [SerializeField]
        private RoomServerConnection roomServerConnection;

        public string defaultUrl = "wss://room-server.example/room/";

        /// <summary>
        /// Entries arriving through AddAvailableRoom are unique by id; GetAvailableRoomDescriptions
        /// hands out this same list object, so callers see later changes and can modify it.
        /// </summary>
        private List<RoomDescription> availableRooms = new List<RoomDescription>();

        /// <summary>
        /// Null until SetActiveRoomDescription runs; while it is null, CreateRoomAndStartSession
        /// and GetSceneListForActiveRoom return without doing anything.
        /// </summary>
        private RoomDescription activeRoomDescription;

        public UnityEvent<RoomDescription> roomAddedEvent = new UnityEvent<RoomDescription>();
        public UnityEvent<RoomDescription> roomUpdatedEvent = new UnityEvent<RoomDescription>();
        public UnityEvent<RoomDescription> roomDeletedEvent = new UnityEvent<RoomDescription>();
        public UnityEvent<RoomDescription> activeRoomDescriptionHasChangedEvent = new UnityEvent<RoomDescription>();


        // Room singleton
        public static RoomManager instance { get; private set; }

        private void Awake()
        {
            if ((instance != null) && (instance != this))
            {
                // Destroy(this) removes only this component and leaves its GameObject in place;
                // the return keeps the duplicate from hooking listeners a second time.
                Destroy(this);
                return;
            }

            instance = this;

            // Needs ApplicationStartControl.instance to be set already when this Awake runs;
            // roomAddedEvent gets no listener here.
            activeRoomDescriptionHasChangedEvent.AddListener(ApplicationStartControl.instance.OnActiveRoomDescriptionHasChangedEvent);
            roomDeletedEvent.AddListener(ApplicationStartControl.instance.OnRoomDeletedEvent);
            roomUpdatedEvent.AddListener(ApplicationStartControl.instance.OnRoomUpdatedEvent);



        }

        // Start is called before the first frame update
        void Start()
        {
            // Start runs after every Awake in the scene, so the singleton and its event listeners
            // are in place before any server callback can reach the list.
            roomServerConnection.AddRoomAddedListener(AddAvailableRoom);
            roomServerConnection.AddRoomChangedListener(UpdateAvailableRoom);
            roomServerConnection.AddRoomRemovedListener(RemoveAvailableRoom);
        }

        private void OnDisable()
        {
            // Only the list is emptied; the server listeners and the active room are kept.
            ClearAvailableRooms();
        }

        private void AddAvailableRoom(RoomDescription rd)
        {
            // A room whose id is already listed is ignored and raises no event.
            if (GetAvailableRoomByID(rd.id) == null)
            {
                availableRooms.Add(rd);
                roomAddedEvent.Invoke(rd);
            }
        }

        private void ClearAvailableRooms()
        {
            availableRooms.Clear();
        }

        private void UpdateAvailableRoom(RoomDescription rd)
        {
            // The event fires first, with the incoming description, and fires even for an id that
            // is not in the list.
            roomUpdatedEvent.Invoke(rd);

            RoomDescription retval = GetAvailableRoomByID(rd.id);
            if (retval != null)
            {
                // Only user count and scene are copied; the stored object is kept, so anyone
                // holding it, including the active room reference, sees the new values.
                retval.numUsers = rd.numUsers;
                retval.sceneId = rd.sceneId;
                // DO NOT CHANGE TITLE AND DESCRIPTION AUTOMATICALLY
            }
        }

        private void RemoveAvailableRoom(RoomDescription rd)
        {
            RoomDescription retval = GetAvailableRoomByID(rd.id);
            if (retval != null)
            {
                // The stored instance, not the incoming one, is removed and passed to listeners.
                availableRooms.Remove(retval);
                roomDeletedEvent.Invoke(retval);
            }
        }        

       

        public List<RoomDescription> GetAvailableRoomDescriptions()
        {
            return availableRooms;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive id; returns the first match or null.
        /// </summary>
        private RoomDescription GetAvailableRoomByID(string id) {
            foreach (RoomDescription rd in availableRooms)
            {
                if (rd.id == id)
                {
                    return rd;
                }
            }
            return null;
        }        

        /// <summary>
        /// Only builds the object: it is neither added to availableRooms nor sent anywhere, and url
        /// and roomID default to empty strings.
        /// </summary>
        public RoomDescription CreateNewRoomDescription(string title,string description, string sceneID, string url= "", string roomID="")
        {
            RoomDescription newRoom = new RoomDescription(title, description);
            newRoom.id = roomID;
            newRoom.url = url;
            newRoom.sceneId = sceneID;
            return newRoom;
        }



        public void SetActiveRoomDescription(RoomDescription rd)
        {
           activeRoomDescription = rd;
           activeRoomDescriptionHasChangedEvent.Invoke(activeRoomDescription);
        }

        public RoomDescription GetActiveRoomDescription()
        {
            return activeRoomDescription;
        }

        public void SelectActiveRoomDescriptionByID(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            // Reselecting the current room returns early, so the change event does not fire again;
            // an id not in the list leaves the active room unchanged.
            if (activeRoomDescription != null && id == activeRoomDescription.id)
            {
                return;
            }

            foreach (RoomDescription rd in availableRooms)
            {
                if (rd.id == id)
                {
                    SetActiveRoomDescription(rd);
                    break;
                }
            }
        }

        public void CreateRoomAndStartSession(RoomDescription rd)
        {
            // Returns silently without an active room; the title and description come from rd, not
            // from the active room.
            if (GetActiveRoomDescription() == null)
            {
                return;
            }
            // The database reports back through ContinueAfterRoomCreation with the created room or
            // an error string.
            database.CreateRoom(rd.title, rd.description, ContinueAfterRoomCreation);
        }

        private void ContinueAfterRoomCreation(RoomDescription rd, string error)
        {
            // Any non-blank error is only logged, so the room is joined only when creation
            // succeeded.
            if (!string.IsNullOrWhiteSpace(error))
            {
                Debug.Log("Error in room creation: "+error);
                return;
            }
            JoinRoomAndStartSession(rd);
        }

        public void JoinRoomAndStartSession(RoomDescription rd)
        {            
            // The token is appended as the only query parameter, so rd.url must not already
            // contain one.
            networkConnection.GetComponent<NetworkConnection>().serverAddress = rd.url + "?token=" + ApplicationManager.instance.database.GetAccessToken();
            Debug.Log("Join room " +rd.title+" | "+ rd.url);
            ApplicationManager.instance.SetSessionState(ApplicationManager.SessionState.SCENE);
        }

        public string GenerateRoomTitle()
        {
            // Local time in the pattern yyyyMMdd-HHmm-ss, so a user u at 14:07:09 gets Session-u-,
            // the eight-digit date, then -1407-09; two calls in the same second give the same
            // title.
            return "Session-" + UserManager.instance.database.userData.username + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm-ss"); // HH = 24 h, hh = 12 h
        }

        public void GetSceneListForActiveRoom(Action<List<SceneReference>> callback)
        {
            // Without an active room the callback is never called.
            if (activeRoomDescription == null) return;
            // The active room's group is passed to the database as the argument of the scene list
            // query.
            database.GetSceneListForGroup((SceneList list, string err) =>
            {
                // On an error, or when the list comes back null, callback is never invoked, so the
                // caller gets no signal either way.
                if (err != null)
                {
                    Debug.LogWarning("Could not get list of valid scenes for room: " + err);
                    return;
                }
                if (list != null)
                {
                    callback(list.list);
                }
            }, activeRoomDescription.group);

        }

    }
}
