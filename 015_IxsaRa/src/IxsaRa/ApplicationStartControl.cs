/*
 * Drives the lobby menu: it wires the exit, logout, start, tab and text-field controls, copies the
 * active room description from RoomManager into the room fields, and starts a session by creating
 * or joining a room. The selected tab, kept in selectedMenuTab, decides what the start buttons do
 * and which fields can be edited. When the scene list arrives, a pending deep link or a database
 * autostart room takes over, and otherwise the lobby menu is shown. Session state changes from
 * ApplicationManager then hide or show that menu. Awake needs ApplicationManager.instance to exist
 * already.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using IxsaRa;

using IxsaRa.Database;
using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;
using IxsaRa.OldUI;

using WebSocketSharp;
using Vuplex.WebView;


using LoginManager = IxsaRa.Core.LoginManager;
using ApplicationManager = IxsaRa.Core.ApplicationManager;
using DeviceType = IxsaRa.ViewingSetupModule.ViewingSetup.DeviceType;

namespace IxsaRa
{

    /// <summary>
    /// Each control is held as a list so that several copies can be driven together, and every
    /// handler loops over the whole list.
    /// </summary>
    public class ApplicationStartControl : MonoBehaviour
    {


        // --------- public ---------

        // Active Session Panel
        [Header("Active Session - Panel")]
        public List<MenuTab> activeSessionsMenuTabs = new List<MenuTab>();


        // New Session Panel
        [Header("New Session - Panel")]
        public List<MenuTab> newSessionMenuTabs = new List<MenuTab>();


        // Settings Panel
        [Header("Settings - Panel")]
        public List<MenuTab> settingsMenuTabs = new List<MenuTab>();


        // Exit Button
        [Header("Exit control")]
        public List<Button> exitButton = new List<Button>();
        /// <summary>
        /// Opening and cancel buttons share one toggle, so whether the exit panel is shown lives
        /// only in showExitPanel; confirm quits.
        /// </summary>
        public List<Button> cancelExitButton = new List<Button>();
        public List<Button> confirmExitButton = new List<Button>();
        public List<GameObject> exitPanel = new List<GameObject>();


        // Logout
        [Header("Logout control")]
        public List<Button> logoutButton = new List<Button>();
        /// <summary>
        /// Same pattern as exit: open and cancel toggle showLogoutPanel, and confirm logs out.
        /// </summary>
        public List<Button> cancelLogoutButton = new List<Button>();
        public List<Button> confirmLogoutButton = new List<Button>();
        public List<GameObject> logoutPanel = new List<GameObject>();

        // Version info
        [Header("Version info")]
        public List<TMP_Text> versionText = new List<TMP_Text>();
        /// <summary>
        /// Filled with the database user name once the database reports authorization.
        /// </summary>
        public List<TMP_Text> userText = new List<TMP_Text>();

        // Environment info
        [Header("Environment info")]
        public List<TMP_Text> environmentText = new List<TMP_Text>();
        /// <summary>
        /// Tinted with the environment color from userData, parsed by ParseHexColor.
        /// </summary>
        public List<Image> environmentBackgroundImage = new List<Image>();

        // Start Session button
        public List<Button> startButtons = new List<Button>();

        // RoomDescription inputs
        public List<TMP_InputField> roomTitleInputfield = new List<TMP_InputField>();
        /// <summary>
        /// Only the title and description fields are ever made editable; count and scene name are
        /// filled from room descriptions only.
        /// </summary>
        public List<TMP_InputField> roomDescriptionInputfield = new List<TMP_InputField>();
        public List<TMP_InputField> roomUserCountInputfield = new List<TMP_InputField>();
        public List<TMP_InputField> sceneNameInputfield = new List<TMP_InputField>();

        // User Description inputs
        public List<TMP_InputField> userAliasInputfield = new List<TMP_InputField>();
        /// <summary>
        /// Edits here and in the alias fields are passed to the local user on every change.
        /// </summary>
        public List<TMP_InputField> navigationGroupInputfield = new List<TMP_InputField>();

        /// <summary>
        /// Last text typed into a description field; CreateAndSelectRoomDescription carries it into
        /// each new room description, and the active sessions tab clears it when it drops a
        /// selected room.
        /// </summary>
        private string newRoomDescription = "";

        /// <summary>
        /// EnableLobbyMenu picks one of these two by device type and leaves the other as it is.
        /// </summary>
        public GameObject lobbyMenuScreenspace;
        public GameObject lobbyMenuWorldspace;

        // ---------- private -----------

        private bool showLogoutPanel = false;
        /// <summary>
        /// Both panel flags start false, so the first toggle shows the panel and the next hides it.
        /// </summary>
        private bool showExitPanel = false;

        /// <summary>
        /// Set by the first instance to run Awake.
        /// </summary>
        public static ApplicationStartControl instance { get; private set; }

        /// <summary>
        /// -1 before any tab was opened, 0 active sessions, 1 new session, 2 settings; start
        /// buttons act only for 0 and 1.
        /// </summary>
        private int selectedMenuTab = -1;

        // Autostart Coroutine
        private IEnumerator autostartCoroutine;


        // -------------- METHODS -------------

        private void Awake() {
            // A later instance returns before subscribing, so no handler is registered twice.
            if (instance != null && instance != this) {
                Destroy(this); // only destoys this component
                return;
            }
            instance = this;

            // Get Events from Active Sessions Panel
            foreach (MenuTab tab in activeSessionsMenuTabs) {
                // Each MenuTab passes a flag, and the handlers act only when it is true.
                tab.enableEvent.AddListener(OnActiveSessionsMenuEnabledEvent);
            }

            // Get Events from New Session Panel
            foreach (MenuTab tab in newSessionMenuTabs) {
                tab.enableEvent.AddListener(OnNewSessionTabEnabledEvent);
            }


            // Get Events from Settings Panel
            foreach (MenuTab tab in settingsMenuTabs) {
                tab.enableEvent.AddListener(OnSettingsTabEnabledEvent);
            }


            // Listen to Session-State Changes
            ApplicationManager.instance.sessionStateChangedEvent.AddListener(OnSessionStateChangedEvent);

        } // Awake


        private void Start() {

            // Exit and cancel both call the same toggle, so a cancel always flips the state that
            // the open click set.
            foreach (Button b in exitButton) {
                b.onClick.AddListener(ToggleExitPanel);
            }
            foreach (Button b in cancelExitButton) {
                b.onClick.AddListener(ToggleExitPanel);
            }
            foreach (Button b in confirmExitButton) {
                b.onClick.AddListener(ExitApplication);
            }

            foreach (Button b in logoutButton) {
                b.onClick.AddListener(ToggleLogoutPanel);
            }
            foreach (Button b in cancelLogoutButton) {
                b.onClick.AddListener(ToggleLogoutPanel);
            }
            foreach (Button b in confirmLogoutButton) {
                // Logout closes the panel before logging out.
                b.onClick.AddListener(Logout);
            }

            foreach (Button b in startButtons) {
                b.onClick.AddListener(OnStartButtonClickedEvent);
            }

            foreach (TMP_InputField tif in this.roomTitleInputfield) {
                // Every edit of the title or description fields is written straight into the
                // active room description, if there is one.
                tif.onValueChanged.AddListener(this.SetRoomTitle);
            }

            foreach (TMP_InputField tif in this.roomDescriptionInputfield) {
                tif.onValueChanged.AddListener(this.SetRoomDescription);
            }

            foreach (TMP_InputField tif in this.userAliasInputfield) {
                tif.onValueChanged.AddListener(this.OnUserAliasValueChangedEvent);
            }

            foreach (TMP_InputField tif in this.navigationGroupInputfield) {
                tif.onValueChanged.AddListener(this.OnNavigationGroupValueChangedEvent);
            }

            // User and environment fields read userData, so they are filled only once the database
            // reports authorization.
            ApplicationManager.instance.database.AddAuthorizedListener(this.UpdateUserAndEnvironmentText);

            this.UpdateVersionText();

            // After PlayerPrefs are cleared the alias falls back to the user name and the
            // navigation group is emptied; setting text fires onValueChanged, so the local user
            // gets these values too.
            ApplicationManager.instance.playerPrefsClearedEvent.AddListener(() => {

                string username = ApplicationManager.instance.database.userData.username;

                foreach (TMP_InputField tif in this.userAliasInputfield) {
                    tif.text = username;
                }

                foreach (TMP_InputField tif in this.navigationGroupInputfield) {
                    tif.text = "";
                }

            } );


        } // Start


        private void OnSessionStateChangedEvent(
            ApplicationManager.SessionState newState,
            ApplicationManager.SessionState oldState
        ) {

            // Entering the lobby from NONE keeps the menu hidden;
            // OnAvailableSceneListReceivedEvent is what shows it when no autostart applies.
            if(oldState == ApplicationManager.SessionState.NONE && newState == ApplicationManager.SessionState.LOBBY) {
                this.EnableLobbyMenu(false);
            } else if (oldState == ApplicationManager.SessionState.LOBBY && newState == ApplicationManager.SessionState.NONE) {
                this.EnableLobbyMenu(false);
            } else if(oldState == ApplicationManager.SessionState.SCENE && newState == ApplicationManager.SessionState.LOBBY) {
                // Only a return from a scene to the lobby shows the menu again; any other
                // transition leaves it unchanged.
                this.EnableLobbyMenu(true);
            }

        } // OnSessionStateChangedEvent


        /// <summary>
        /// The first three device types (WORKSTATION is the desktop) get the screen-space menu, standalone HMD and automotive
        /// display get the world-space one. Any other device type changes neither menu.
        /// </summary>
        private void EnableLobbyMenu(bool flag) {

            DeviceType deviceType = ViewingSetupManager.instance.GetViewingSetup().deviceType;

            switch (deviceType) {

                case DeviceType.HMD_ASSISTED_MOBILE:
                case DeviceType.WORKSTATION:
                case DeviceType.CAVE:
                    this.lobbyMenuScreenspace.SetActive(flag);
                    break;

                case DeviceType.HMD_STANDALONE:
                case DeviceType.AUTOMOTIVEDISPLAY:
                    this.lobbyMenuWorldspace.SetActive(flag);
                    break;
            }

        }


        /// <summary>
        /// Opening the active sessions tab drops any selected room, so an existing one must be
        /// picked; all room fields turn read-only and start stays off until
        /// OnActiveRoomDescriptionHasChangedEvent gets a non-null room.
        /// </summary>
        private void OnActiveSessionsMenuEnabledEvent(bool flag) {
            if (flag) {
                this.selectedMenuTab = 0;

                if (RoomManager.instance.GetActiveRoomDescription() != null) {
                    // The cached description text is cleared only when a room was actually
                    // selected.
                    this.DeselectRoomDescription();
                    this.newRoomDescription = "";
                }

                foreach (TMP_InputField tif in this.roomTitleInputfield) {
                    tif.interactable = false;
                }

                foreach (TMP_InputField tif in this.roomDescriptionInputfield) {
                    tif.interactable = false;
                }

                foreach (TMP_InputField tif in this.roomUserCountInputfield) {
                    tif.interactable = false;
                }

                foreach (TMP_InputField tif in this.sceneNameInputfield) {
                    tif.interactable = false;
                }

                this.SetStartButtonInteractable(false);

            }
        }


        private void OnNewSessionTabEnabledEvent(bool flag) {
            if (flag) {
                // Coming from the active sessions tab, a new description is made for the scene of
                // the room that was selected, so the scene carries over under a fresh generated
                // title.
                if (this.selectedMenuTab == 0) { // We previously opened an Existing Room

                    if (RoomManager.instance.GetActiveRoomDescription() != null) {
                        this.CreateAndSelectRoomDescription(RoomManager.instance.GetActiveRoomDescription().sceneId);
                    }

                } else if (this.selectedMenuTab == -1) { // Lobby Start

                    // Pick scene that has been chosen in last session
                    if (PlayerPrefs.HasKey("SelectedScene")) {

                        Debug.Log("Select Scene FromLastSession in Lobby: " + PlayerPrefs.GetString("SelectedScene"));

                        // The stored scene id is used only if SceneManager still resolves it; a
                        // scene unknown in this run preselects nothing.
                        if (SceneManager.instance.GetSceneReferenceBySceneID(PlayerPrefs.GetString("SelectedScene")) != null) {
                            this.CreateAndSelectRoomDescription(PlayerPrefs.GetString("SelectedScene"));
                        }

                    }

                }

                // Coming from settings (2) nothing is created, so whatever description is active
                // stays selected.
                this.selectedMenuTab = 1;

                foreach (TMP_InputField tif in this.roomTitleInputfield) {
                    tif.interactable = true;
                }

                foreach (TMP_InputField tif in this.roomDescriptionInputfield) {
                    tif.interactable = true;
                }

                foreach (TMP_InputField tif in this.roomUserCountInputfield) {
                    tif.interactable = false;
                }

                foreach (TMP_InputField tif in this.sceneNameInputfield) {
                    tif.interactable = false;
                }

                // Start is enabled only when a description is active, e.g. off on first open with
                // no stored scene.
                this.SetStartButtonInteractable(RoomManager.instance.GetActiveRoomDescription() != null);

            }
        }


        private void OnSettingsTabEnabledEvent(bool flag) {

            if (flag) {

                // Settings, like active sessions, makes all room fields read-only and turns start
                // off.
                this.selectedMenuTab = 2;

                foreach (TMP_InputField tif in roomTitleInputfield) {
                    tif.interactable = false;
                }

                foreach (TMP_InputField tif in roomDescriptionInputfield) {
                    tif.interactable = false;
                }

                foreach (TMP_InputField tif in roomUserCountInputfield) {
                    tif.interactable = false;
                }

                foreach (TMP_InputField tif in sceneNameInputfield) {
                    tif.interactable = false;
                }

                SetStartButtonInteractable(false);

            }

        }


        private void SetStartButtonInteractable(bool flag) {
            foreach (Button b in startButtons) {
                b.interactable = flag;
            }
        }


        private void UpdateVersionText() {

            foreach (TMP_Text tmp in versionText) {
                tmp.text = ApplicationManager.instance.GetApplicationNameAndVersion();
            }

        }

        /// <summary>
        /// Expects six hex digits after an optional '#'. E.g. "#FF8000" gives r 255, g 128, b 0,
        /// i.e. (1, 0.502, 0, 1); alpha is always 1. Six characters that are not hex make int.Parse
        /// throw a FormatException.
        /// </summary>
        public static Color ParseHexColor(string hex) {
            hex = hex.TrimStart('#');
            if (hex.Length == 6) {
                int r = int.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                int g = int.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                int b = int.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                return new Color(r / 255f, g / 255f, b / 255f, 1f);
            }
            // Any other length, e.g. "#FFF", logs an error and yields white.
            Debug.LogError("Invalid hex color format: " + hex);
            return Color.white;
        }

        private void UpdateUserAndEnvironmentText() {
            foreach (TMP_Text tmp in userText) {
                tmp.text = UserManager.instance.database.userData.username;
            }


            foreach (TMP_InputField tmp in userAliasInputfield) {
                // A stored alias wins over the user name; with no UserAlias key the field shows
                // the login name. Setting the text also passes it on to the local user through the
                // change listener.
                if (PlayerPrefs.HasKey("UserAlias")) {
                    tmp.text = PlayerPrefs.GetString("UserAlias");
                } else {
                    tmp.text = UserManager.instance.database.userData.username;
                }
            }

            foreach (TMP_InputField tmp in navigationGroupInputfield) {
                // Without a stored navigation group the field keeps its current text.
                if (PlayerPrefs.HasKey("NavigationGroup")) {
                    tmp.text = PlayerPrefs.GetString("NavigationGroup");
                }
            }

            foreach (TMP_Text tmp in environmentText) {
                tmp.text = UserManager.instance.database.userData.envName;
            }
            // A null envColor leaves the images as they are; a value that is not six hex digits
            // turns them white through ParseHexColor.
            if (UserManager.instance.database.userData.envColor != null) {
                foreach (Image image in environmentBackgroundImage) {
                    Color col = ParseHexColor(UserManager.instance.database.userData.envColor);
                    image.color = col;
                }
            }

        } // UpdateUserAndEnvironmentText


        public void OnAvailableSceneListReceivedEvent(bool first) {

            // Autostart applies only on the first scene list: a pending deep link comes first,
            // then a database autostart room with a non-blank scene id. Later lists always just
            // show the lobby menu.
            if (DeepLinkingManager.Instance.deepLinkAutostartPendingFlag & first) {

                DeepLinkingManager.Instance.HandlePendingDeepLinkAutostart();

            } else if (
                !string.IsNullOrWhiteSpace(ApplicationManager.instance.database.userData.autostartRoom?.sceneId)
                & first
            ) {

                this.AutostartFromDB(ApplicationManager.instance.database.userData.autostartRoom);

            } else {

                // No autostart applies, so the lobby menu is shown for manual selection.
                this.EnableLobbyMenu(true);

            }

        } // OnAvailableSceneListReceivedEvent


        public void OnActiveRoomDescriptionHasChangedEvent(RoomDescription rd) {

            // A null description clears every room field to an empty string.
            string roomTitle = rd == null ? "" : rd.title;
            string roomDescription = rd == null ? "" : rd.description;
            string roomUserCount = rd == null ? "" : rd.numUsers.ToString();

            string sceneName = "";

            if (rd != null) {

                SceneReference sceneReference = SceneManager.instance.GetSceneReferenceBySceneID(rd.sceneId);

                if (sceneReference != null) {
                    sceneName = sceneReference.name;
                } else {
                    // A scene id that SceneManager cannot resolve shows "unknown" rather than an
                    // empty name.
                    sceneName = "unknown";
                }

            }

            // Setting the field texts fires onValueChanged, so SetRoomTitle and SetRoomDescription
            // run too, and newRoomDescription takes the shown description.
            UpdateRoomTitleVis(roomTitle);
            UpdateRoomDescriptionVis(roomDescription);
            UpdateRoomUserCountVis(roomUserCount);
            UpdateSceneNameVis(sceneName);

            // Start depends only on whether a description is active: off for null, on otherwise.
            if (rd == null) {
                this.SetStartButtonInteractable(false);
                return;
            }

            this.SetStartButtonInteractable(true);


        } // OnActiveRoomDescriptionHasChangedEvent


        public void OnRoomDeletedEvent(RoomDescription rd) {

            if (RoomManager.instance.GetActiveRoomDescription() == null) return;

            // Rooms are matched by id, so a deleted room equal to the active one deselects it,
            // whatever object was passed.
            if (rd.id == RoomManager.instance.GetActiveRoomDescription().id) {
                this.DeselectRoomDescription();
            }

        }

        public void OnRoomUpdatedEvent(RoomDescription rd) {

            if (RoomManager.instance.GetActiveRoomDescription() == null) return;

            if (rd.id == RoomManager.instance.GetActiveRoomDescription().id) {

                // Only user count and scene name are refreshed, leaving the title and description
                // fields as typed.
                string roomUserCount = rd == null ? "" : rd.numUsers.ToString();

                string sceneName = "unknown";

                SceneReference sceneReference = SceneManager.instance.GetSceneReferenceBySceneID(rd.sceneId);

                if (sceneReference != null) {
                    sceneName = sceneReference.name;
                }

                UpdateRoomUserCountVis(roomUserCount);
                UpdateSceneNameVis(sceneName);

            }

        }


        private void UpdateRoomTitleVis(string sessionTitle) {
            foreach (TMP_InputField tif in this.roomTitleInputfield) {
                tif.text = sessionTitle;
            }
        }

        private void UpdateRoomDescriptionVis(string roomDescription) {
            foreach (TMP_InputField tif in this.roomDescriptionInputfield) {
                tif.text = roomDescription;
            }
        }

        private void UpdateRoomUserCountVis(string roomUserCount) {
            foreach (TMP_InputField tif in this.roomUserCountInputfield) {
                tif.text = roomUserCount;
            }
        }

        private void UpdateSceneNameVis(string sceneName) {
            foreach (TMP_InputField tif in this.sceneNameInputfield) {
                tif.text = sceneName;
            }
        }

        /// <summary>
        /// With no active description the typed title is dropped; unlike the description it is not
        /// cached, because new descriptions get a generated title.
        /// </summary>
        private void SetRoomTitle(string title) {
            if (RoomManager.instance.GetActiveRoomDescription() != null) {
                RoomManager.instance.GetActiveRoomDescription().title = title;
            }
        }

        private void SetRoomDescription(string description) {

            // Cached even with no active description, so a description typed before a scene is
            // chosen still reaches the room created later.
            this.newRoomDescription = description;

            if (RoomManager.instance.GetActiveRoomDescription() != null) {
                RoomManager.instance.GetActiveRoomDescription().description = description;
            }

        }

        private string GetRoomDescriptionFromInputfield() {
            return this.newRoomDescription;
        }

        private void OnUserAliasValueChangedEvent(string text) {
            // GetLocalUser must return a user whenever the alias field changes, including when
            // Start's listeners set it.
            UserManager.instance.GetLocalUser().SetUserAlias(text);
        }

        private void OnNavigationGroupValueChangedEvent(string text) {
            UserManager.instance.GetLocalUser().SetNavigationGroup(text);
        }


        /// <summary>
        /// Tabs -1 and 2 do nothing here, though their handlers also keep the buttons disabled.
        /// </summary>
        private void OnStartButtonClickedEvent() {

            if (this.selectedMenuTab == 0) { // Active-Session Panel
                this.JoinRoomAndStartSession();
            } else if (this.selectedMenuTab == 1) { // New Session Panel
                this.CreateNewRoomAndStartSession();
            }

        }


        /// <summary>
        /// Passes the active description to RoomManager to create the room, then hides the lobby
        /// menu.
        /// </summary>
        public void CreateNewRoomAndStartSession() {

            RoomManager.instance.CreateRoomAndStartSession(RoomManager.instance.GetActiveRoomDescription());
            this.EnableLobbyMenu(false);

        } // CreateNewRoomAndStartSession


        public void JoinRoomAndStartSession() {

            // Same as creation but joins the existing room of the active description.
            RoomManager.instance.JoinRoomAndStartSession(RoomManager.instance.GetActiveRoomDescription());
            this.EnableLobbyMenu(false);

        } // JoinRoomAndStartSession


        private void DeselectRoomDescription() {

            // Clearing the active description is how every deselection here is done.
            RoomManager.instance.SetActiveRoomDescription(null);

        }


        /// <summary>
        /// The new description takes a generated title, the cached description text and the given
        /// scene id, with empty strings for the last two arguments; it then becomes the active one.
        /// </summary>
        public void CreateAndSelectRoomDescription(string sceneID) {

            RoomDescription newRD = RoomManager.instance.CreateNewRoomDescription(
                RoomManager.instance.GenerateRoomTitle(),
                this.GetRoomDescriptionFromInputfield(),
                sceneID,
                "",
                ""
            );

            RoomManager.instance.SetActiveRoomDescription(newRD);

        }


        public void Logout() {
            this.ToggleLogoutPanel();
            LoginManager.instance.Logout();
        }

        public void ToggleLogoutPanel() {
            // Flips the flag and applies it to every panel, so all logout panels always share one
            // state.
            this.showLogoutPanel = !this.showLogoutPanel;
            foreach (GameObject obj in this.logoutPanel) {
                obj.SetActive(this.showLogoutPanel);
            }
        }

        public void ToggleExitPanel() {
            this.showExitPanel = !this.showExitPanel;
            foreach (GameObject obj in this.exitPanel) {
                obj.SetActive(this.showExitPanel);
            }
        }

        public void ExitApplication() {
            ApplicationManager.instance.QuitApplication();
        }  // ExitApplication


        /// <summary>
        /// Unlike the database path, this starts at once, creating a room when createRoom is true
        /// and joining otherwise; a null description does nothing.
        /// </summary>
        public void AutostartFromDeeplLink(RoomDescription rd, bool createRoom = false) {

            if (rd == null) {
                return;
            }

            RoomManager.instance.SetActiveRoomDescription(rd);

            Debug.Log("AutostartFromDeeplLink: " + rd.id + " | " + rd.url + " | " + rd.sceneId);

            if (createRoom) {
                this.CreateNewRoomAndStartSession();
            } else {
                this.JoinRoomAndStartSession();
            }

        } // AutostartFromDeeplLink


        /// <summary>
        /// Selects the room and then waits in a coroutine before joining; this path never creates a
        /// room.
        /// </summary>
        private void AutostartFromDB(RoomDescription rd) {

            if (rd == null) {
                return;
            }

            Debug.Log("AutostartFromDB: " + rd.id + " | " + rd.url + " | " + rd.sceneId);

            RoomManager.instance.SetActiveRoomDescription(rd);

            this.StartAutostartFromDBCoroutine();

        } // AutostartFromDB


        public void StartAutostartFromDBCoroutine() {

            // Any earlier wait loop is stopped first, so two loops cannot both join a room.
            if (this.autostartCoroutine != null) {
                StopCoroutine(autostartCoroutine);
            }
            this.autostartCoroutine = this.AutostartFromDBCoroutine();
            StartCoroutine(autostartCoroutine);

        } // StartAutostartFromDBCoroutine


        /// <summary>
        /// Checks once per frame until a session can start, joins it, and ends.
        /// </summary>
        private IEnumerator AutostartFromDBCoroutine() {
            while (true) {

                // wait for...
                bool canStart = true;
                // ... configuration to be handled
                if (
                    UserManager.instance != null
                    && UserManager.instance.userConfigurationDescriptionRequestHandledFlag
                    && UserManager.instance.userConfigurationDescription != null
                    && !UserManager.instance.userConfigurationDescription.projectionDescription.enabledFlag
                ) {
                    // Waits while the user configuration has been handled and its projection is
                    // disabled; a missing UserManager or an unhandled request does not hold it
                    // back.
                    canStart = false;
                }
                // ... room-description to be selected
                if(
                    RoomManager.instance == null
                    || (
                        RoomManager.instance != null
                        && RoomManager.instance.GetActiveRoomDescription() == null
                    )
                ) {
                    // Also waits while RoomManager is missing or no room description is active.
                    canStart = false;
                }

                if (canStart) {
                    this.JoinRoomAndStartSession();
                    break;
                }

                // Nothing met yet, so check again next frame.
                yield return null;

            }

        } // AutostartFromDBCoroutine

    } // class ApplicationStartControl

} // namespace IxsaRa
