/*
 * Drives the whole client start through an AppStartHost, built fresh in a using block for each
 * test. Each test calls Build, with or without credentials and a device, and then polls host.Until
 * until the wanted state is reached: the login menu, the lobby or a loaded scene. The results are
 * read from the managers in the scene object that Build returns and from singletons such as
 * ViewingSetupManager, VersionManager and GLoDLoaderManager. Until returns false when its
 * condition never holds, so every wait is wrapped in Assert.True. The xUnit Engine collection
 * keeps these tests from running in parallel with other engine tests that share the same
 * singletons.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using IxsaRa.Core;
using IxsaRa.ViewingSetupModule;
using LayerControl;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using State = IxsaRa.Core.ApplicationManager.SessionState;

namespace IxsaRa.Tests.AppStart
{
    /// <summary>The application start as the example runs it: login -> lobby -> room -> scene, against the
    /// backend and room-server stand-ins.</summary>
    [Collection("Engine")]
    public class AppStartTests
    {
        /// <summary>
        /// The login manager writes saved credentials here, and the tests check whether it exists
        /// or read it. It is resolved on each access because persistentDataPath comes from the
        /// engine.
        /// </summary>
        static string CredentialsFile => Path.Combine(Application.persistentDataPath, "configs/login_credentials.json");

        [Fact]
        public void LoginLeadsToTheLobbyWithSceneListUserAndEnvironment()
        {
            using var host = new AppStartHost();
            var s = host.Build();
            // Records pairs of (before, now); the listener receives them the other way round, as
            // (now, before).
            var states = new List<(State, State)>();
            s.ApplicationManager.sessionStateChangedEvent.AddListener((now, before) => states.Add((before, now)));

            Assert.True(host.Until(host.InLobby));
            // The first event reports LOGIN to LOGIN, which is the initial state being set. The
            // second is the move to the lobby after the automatic login with the built-in
            // credentials.
            Assert.Equal(new[] { (State.LOGIN, State.LOGIN), (State.LOGIN, State.LOBBY) }, states);
            Assert.False(s.LoginMenu.activeSelf);
            Assert.NotNull(s.ApplicationManager.cameraRaycast);
            Assert.NotNull(s.ApplicationManager.depthSamplingCameraRaycast);
            Assert.Equal(new[] { "Test Hall" }, s.SceneManager.GetSceneReferenceList().Select(r => r.name));
            Assert.Equal("IxsaRa 3.5.9", s.VersionText.text);
            Assert.Equal("tester", s.UserText.text);
            Assert.Equal("Local test", s.EnvironmentText.text);
            Assert.Equal("tester", s.UserAliasField.text);
            // The environment's hex colour string goes through the same parser the control uses,
            // so the expected colour matches how the backend value was converted.
            Assert.Equal(ApplicationStartControl.ParseHexColor("#3366AA"), s.StartControl.environmentBackgroundImage[0].color);
            s.ActiveSessionsTab.EnableTab();
            Assert.False(s.StartButton.interactable); // no room selected yet
        }

        [Theory]
        [InlineData(ViewingSetup.DeviceType.QUEST, NavigationSetupType.Type.HMD_CONTROLLERS, true, typeof(RayPointerToolInputBindingsHMD))]
        [InlineData(ViewingSetup.DeviceType.MOBILE, NavigationSetupType.Type.TOUCH, false, typeof(RayPointerToolInputBindingsMobiles))]
        public void HeadsetAndMobileStartsShowTheirLoginAndLobbyMenusAndReachTheScene(ViewingSetup.DeviceType device, NavigationSetupType.Type navigation, bool worldSpace, System.Type rayBindings)
        {
            using var host = new AppStartHost();
            var s = host.Build("", "", device, navigation); // no credentials: the user logs in with the menu
            // Headset setups use the world-space login and lobby menus and mobile setups use the
            // screen ones, so the waits below watch whichever pair the rig shows.
            GameObject login = worldSpace ? s.LoginManager.loginMenuWorldspace : s.LoginMenu, lobby = worldSpace ? s.StartControl.lobbyMenuWorldspace : s.LobbyMenu;
            Assert.True(host.Until(() => login.activeSelf));
            s.LoginManager.SetEmail("tester@example.org");
            s.LoginManager.SetPassword("tester-password");
            // Login is called only after both setters have run; with either field left empty it
            // reports a missing field instead (see the feedback test below).
            s.LoginManager.Login();
            Assert.True(host.Until(() => s.State == State.LOBBY && lobby.activeSelf));
            Assert.False(login.activeSelf);
            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));
            Assert.Equal(device, ViewingSetupManager.instance.GetViewingSetup().deviceType);
            // The first interaction origin carries the ray bindings of its device type: HMD
            // bindings for QUEST and mobile bindings for MOBILE.
            Assert.NotNull(ViewingSetupManager.instance.GetViewingSetup().interactionOriginList[0].GetComponent(rayBindings)); // the rig's own tool bindings
        }

        [Fact]
        public void PasswordLoginSavesEncryptedCredentialsThatLogInOnTheNextStart()
        {
            using var host = new AppStartHost();
            host.Build();
            Assert.True(host.Until(host.InLobby));
            // The file exists only because the password login succeeded. Neither the plain
            // password nor the email may appear in it.
            string saved = File.ReadAllText(CredentialsFile);
            Assert.DoesNotContain("tester-password", saved);
            Assert.DoesNotContain("tester@example.org", saved);

            // Resets the player state before the second build, so the next start has no
            // credentials passed in and must rely on the file saved above.
            UnityEngine.StandIn.Player.Reset();
            var s = host.Build(email: "", password: "");
            var feedback = new List<string>();
            s.LoginManager.feedbackMessageEvent.AddListener((kind, text) => feedback.Add(text));
            Assert.True(host.Until(host.InLobby));
            // The feedback text shows that the second start logged in from the saved file and not
            // through the menu.
            Assert.Contains("Performing Auto Login ...", feedback);
        }

        [Fact]
        public void TokenLoginReachesTheLobby()
        {
            using var host = new AppStartHost();
            var body = new StringContent("{\"email\":\"tester@example.org\",\"password\":\"tester-password\"}", Encoding.UTF8, "application/json");
            // Gets a token straight from the backend's /auth/login/ endpoint with the same
            // credentials. It blocks on .Result, so the token is ready before the app is built.
            string token = JsonNode.Parse(new HttpClient().PostAsync(host.Backend.BaseUrl + "/auth/login/", body).Result.Content.ReadAsStringAsync().Result)["token"].ToString();
            var s = host.Build(email: "", password: "");
            Assert.True(host.Until(() => s.State == State.LOGIN && s.LoginMenu.activeSelf));

            s.LoginManager.LoginWithToken(token);
            Assert.True(host.Until(host.InLobby));
            // A token login carries no password, so no credentials file is written.
            Assert.False(File.Exists(CredentialsFile)); // no password was given, nothing is saved
        }

        [Fact]
        public void MissingFieldsAndAWrongPasswordGiveFeedbackAndKeepTheLoginMenu()
        {
            using var host = new AppStartHost();
            var s = host.Build(email: "", password: "");
            var feedback = new List<(int, string)>();
            s.LoginManager.feedbackMessageEvent.AddListener((kind, text) => feedback.Add((kind, text)));
            Assert.True(host.Until(() => s.LoginMenu.activeSelf));

            s.LoginManager.SetEmail("tester@example.org");
            s.LoginManager.Login();
            // With only the email set, Login answers at once with kind 1 and this text, without
            // calling the backend. That is why no wait is needed here.
            Assert.Equal((1, "Email or Password missing!"), feedback.Last());

            s.LoginManager.SetPassword("wrong");
            s.LoginManager.Login();
            // The wrong password is rejected by the backend asynchronously, so the test polls
            // until the last feedback is a kind 1 message that begins with "Login failed!".
            Assert.True(host.Until(() => feedback.Last().Item1 == 1 && feedback.Last().Item2.StartsWith("Login failed!")));
            Assert.Equal(State.LOGIN, s.State);
            Assert.True(s.LoginMenu.activeSelf);
            // A failed login keeps the LOGIN state and the menu, and leaves no saved credentials.
            Assert.False(File.Exists(CredentialsFile));
        }

        [Fact]
        public void AfterALogoutTheLoginMenuShowsAgainAndTheUserLogsBackIntoTheLobby()
        {
            using var host = new AppStartHost();
            var s = host.Build();
            Assert.True(host.Until(host.InLobby));

            s.StartControl.ToggleLogoutPanel(); // the lobby's logout button, then its confirmation
            // Logging out goes back to LOGIN and removes the saved credentials file, so the next
            // login must be typed again.
            s.StartControl.Logout();
            Assert.True(host.Until(() => s.State == State.LOGIN && s.LoginMenu.activeSelf));
            Assert.False(s.LobbyMenu.activeSelf);
            Assert.False(File.Exists(CredentialsFile));

            s.LoginManager.SetEmail("tester@example.org");
            s.LoginManager.SetPassword("tester-password");
            s.LoginManager.Login();
            Assert.True(host.Until(host.InLobby));
            Assert.False(s.LoginMenu.activeSelf);
        }

        [Fact]
        public void NewSessionCreatesTheRoomJoinsItAndLoadsTheScene()
        {
            using var host = new AppStartHost();
            var s = host.Build();
            Assert.True(host.Until(host.InLobby));
            var listed = new List<IxsaRa.Database.RoomDescription>();
            // Rooms are collected as the room manager announces them, so the created room can be
            // found later by its generated title.
            s.RoomManager.roomAddedEvent.AddListener(listed.Add);
            int loadingsStarted = 0, loadingsCompleted = 0;
            bool panelShown = false; // the project's loading panel, shown while the scene loads
            // At each loading start the handler checks whether the runtime loading panel object
            // already exists. panelShown stays true once any start has seen it.
            LoadingProgressAccumulator.Instance.OnLoadingStarted += () => { loadingsStarted++; panelShown |= GameObject.Find("LoadingPanel (Runtime)")?.GetComponent<LoadingPanelController>() != null; };
            LoadingProgressAccumulator.Instance.OnLoadingCompleted += () => loadingsCompleted++;

            s.NewSessionTab.EnableTab();
            // Creating the room description fills in a title and the scene name, and makes the
            // start button usable.
            s.StartControl.CreateAndSelectRoomDescription(AppStartHost.HallId);
            // The generated title is "Session-", the user name, and then digit groups of 8, 4 and
            // 2 joined by dashes.
            Assert.Matches(new Regex(@"^Session-tester-\d{8}-\d{4}-\d{2}$"), s.RoomTitleField.text);
            Assert.Equal("Test Hall", s.SceneNameField.text);
            Assert.True(s.StartButton.interactable);
            // Invoking the click goes through the same handler as the real button: the room is
            // created on the backend, joined, and the scene state is entered.
            s.StartButton.onClick.Invoke();

            Assert.True(host.Until(() => s.State == State.SCENE));
            Assert.False(s.LobbyMenu.activeSelf);
            Assert.True(host.Until(() => listed.Any(r => r.title == s.RoomTitleField.text)));
            IxsaRa.Database.RoomDescription room = listed.First(r => r.title == s.RoomTitleField.text);
            // The network connection targets the room's url with a token query appended.
            Assert.StartsWith(room.url + "?token=", s.NetworkConnection.serverAddress);

            Assert.True(host.Until(host.SceneLoaded));
            Assert.Equal("Test Hall", s.SceneManager.GetActiveSceneDescription().sceneName);
            // The loaded hall's id is stored in PlayerPrefs under SelectedScene.
            Assert.Equal(AppStartHost.HallId, PlayerPrefs.GetString("SelectedScene"));
            // Centre and dimensions come from the hall's scene description as served for the test.
            Assert.Equal(new Vector3(1, 2, 3), s.SceneManager.GetSceneCenter());
            Assert.Equal(new Vector3(10, 4, 6), s.SceneManager.GetSceneDimensions());
            Assert.True(host.Until(() => loadingsCompleted > 0)); // the loading steps were reported and completed
            Assert.True(loadingsStarted > 0);
            Assert.True(panelShown);
            // The second argument gives this wait a longer limit than the default, because the
            // panel closes only after the whole load has finished.
            Assert.True(host.Until(() => GameObject.Find("LoadingPanel (Runtime)") == null, 60)); // closed after the load
        }

        [Fact]
        public void SceneLightingQualityAndDesktopBudgetsComeFromTheDescription()
        {
            using var host = new AppStartHost();
            var s = host.Build();
            Assert.True(host.Until(host.InLobby));
            host.StartSessionInHall();
            // The ambient mode turning Flat shows that the description's lighting was applied, so
            // the checks below read final values.
            Assert.True(host.Until(() => host.SceneLoaded() && RenderSettings.ambientMode == AmbientMode.Flat));

            Assert.Equal(new Color(0.5f, 0.25f, 0f, 1f), RenderSettings.ambientLight);
            Assert.Equal(0.8f, RenderSettings.ambientIntensity);
            // The description asks for a reflection intensity of 3. The value is clamped to the
            // range 0 to 1, which gives 1.
            Assert.Equal(1f, RenderSettings.reflectionIntensity); // 3 clamped to [0,1]
            Light sun = Object.FindObjectsOfType<Light>().Single(l => l.name == "Sun");
            Assert.Equal(LightType.Directional, sun.type);
            Assert.Equal(1.5f, sun.intensity);
            // desktop: the scene's triangle budget, capped at the maximum
            Assert.Equal(GLoDLoaderManager.instance.maxTriangleBudget, GLoDLoaderManager.instance.glodRuntime.maxTriangleCount);
        }

        [Fact]
        public void AnUnknownSceneIdIsReportedAndEndsTheLoadAndTheSceneCanBeChosenAgain()
        {
            using var host = new AppStartHost();
            var s = host.Build();
            Assert.True(host.Until(host.InLobby));
            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));

            s.SceneManager.SetActiveSceneID("00000000-0000-0000-0000-000000000000"); // the hall is cleared, the request fails
            Assert.True(host.Until(() => InfoDisplayManager.instance.LogLines.Any(l => l.StartsWith("Error getting scene configuration"))));
            // A failed scene request must still end the loading: IsSceneLoaded holds again and the
            // init-in-progress flag is cleared, so another scene can be picked.
            Assert.True(host.Until(() => s.SceneManager.IsSceneLoaded && !s.SceneManager.GetSceneInitInProgressFlag()));
            // The earlier hall content, including its Sun light, is gone after the failed load.
            Assert.DoesNotContain(Object.FindObjectsOfType<Light>(), l => l.name == "Sun");

            s.SceneManager.SetActiveSceneID(AppStartHost.HallId);
            // Choosing the hall again reloads it completely, Sun included.
            Assert.True(host.Until(() => host.SceneLoaded() && Object.FindObjectsOfType<Light>().Any(l => l.name == "Sun")));
        }

        [Fact]
        public void LeavingTheRoomReturnsToTheLobbyAndClearsTheScene()
        {
            using var host = new AppStartHost();
            var s = host.Build();
            Assert.True(host.Until(host.InLobby));
            host.StartSessionInHall();
            Assert.True(host.Until(host.SceneLoaded));

            // Setting the state to LOBBY directly has the same effect as leaving the room. The
            // scene description is cleared and the network object is deactivated.
            s.ApplicationManager.SetSessionState(State.LOBBY);
            Assert.True(host.Until(() => s.LobbyMenu.activeSelf));
            Assert.Null(s.SceneManager.GetActiveSceneDescription());
            Assert.False(s.NetworkGO.activeSelf); // the Scene state's connection is switched off
        }

        [Fact]
        public void TheDatabaseAutostartRoomIsJoinedWithoutTheLobby()
        {
            // The database names an autostart scene here, so Build goes to the scene state without
            // the lobby ever showing.
            using var host = new AppStartHost(autostartScene: AppStartHost.HallId);
            var s = host.Build();
            Assert.True(host.Until(host.SceneLoaded));
            Assert.Equal(State.SCENE, s.State);
            Assert.False(s.LobbyMenu.activeSelf);
            // The autostart room's title comes from the database entry.
            Assert.Equal("Auto", s.RoomManager.GetActiveRoomDescription().title);
        }

        [Fact]
        public void DesktopOnlyObjectsStayOnlyOnDesktopSetups()
        {
            using var host = new AppStartHost();
            var s = host.Build();
            Assert.True(host.Until(host.InLobby));
            var desktopOnly = new GameObject("DesktopOnly");
            // The check runs when the component is added. On the WORKSTATION rig the object stays
            // active.
            desktopOnly.AddComponent<CheckForDesktopSetup>();
            Assert.True(desktopOnly.activeSelf); // the rig is a desktop (WORKSTATION) one

            // After the local user's device type switches to QUEST, the next CheckForDesktopSetup
            // added deactivates its object at once.
            UserManager.instance.GetLocalUser().SetDeviceType(ViewingSetup.DeviceType.QUEST);
            var onHeadset = new GameObject("OnHeadset");
            onHeadset.AddComponent<CheckForDesktopSetup>();
            Assert.False(onHeadset.activeSelf);
        }
    
        [Fact]
        public void ANewerReleaseIsAnnouncedAfterLogin()
        {
            using var host = new AppStartHost();
            var s = host.Build();
            IxsaRa.Database.AppRelease announced = null;
            VersionManager.instance.newVersionAvailableEvent.AddListener(r => announced = r);
            // The release check runs after login. The event fires only when the backend offers a
            // newer release than the running one.
            Assert.True(host.Until(() => announced != null));
            // 9.9.9 is above the running 3.5.9 shown in the version text, so it is announced.
            Assert.Equal("9.9.9", announced.version);
        }

        [Fact]
        public void CameraRaycastRegistrationGivesIdsToObjectsAndTheirMaterials()
        {
            using var host = new AppStartHost();
            host.Build();
            Assert.True(host.Until(host.InLobby));
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var child = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            child.transform.SetParent(cube.transform);

            CameraRaycastObjectRegistration.instance.RegisterObject(cube);
            int id = IxsaRa.CameraRaycast.LookupTable.Instance.GetGameObjectID(cube), childId = IxsaRa.CameraRaycast.LookupTable.Instance.GetGameObjectID(child);
            // Registering the parent also gives the child sphere its own id. Both ids are non-zero
            // and they differ.
            Assert.True(id != 0 && childId != 0 && id != childId);
            Assert.Same(cube, IxsaRa.CameraRaycast.LookupTable.Instance.GetGameObject(id));
            Material m = cube.GetComponent<MeshRenderer>().sharedMaterials[0];
            // The object's id is written into its material as the integer objectId, and the
            // material is tagged RenderType Intersection.
            Assert.Equal(id, m.GetInt("objectId"));
            Assert.Equal("Intersection", m.GetTag("RenderType", false));

            CameraRaycastObjectRegistration.instance.DeregisterObject(cube);
            // Deregistering the parent also clears the child; GetGameObjectID answers 0 for an
            // object that is not registered.
            Assert.Equal(0, IxsaRa.CameraRaycast.LookupTable.Instance.GetGameObjectID(child));
        }

        [Fact]
        public void APanelAttachesToTheUISlotOfTheDesktopCanvas()
        {
            using var host = new AppStartHost();
            host.Build();
            Assert.True(host.Until(host.InLobby));
            var slots = IxsaRa.UISlots.UISlots.Instance;
            // The lobby rig is a desktop one, so the slots use Desktop mode.
            Assert.Equal(IxsaRa.UISlots.UICanvasMode.Desktop, slots.CurrentMode); // chosen from the viewing setup's device type
            var panel = new GameObject("Panel", typeof(RectTransform));
            // The panel is kept inactive while AttachToUISlot is added and its slot is set. Only
            // activating it afterwards makes the attachment see Stack.
            panel.SetActive(false);
            panel.AddComponent<IxsaRa.UISlots.AttachToUISlot>().attachSlot = IxsaRa.UISlots.UISlot.Stack;
            panel.SetActive(true);
            // The panel is moved under the Stack attach root inside the root canvas's
            // StackContainer.
            Assert.Same(slots.RootCanvas.transform.Find("StackContainer/AttachRoot_Stack"), panel.transform.parent);
        }
    }
}
