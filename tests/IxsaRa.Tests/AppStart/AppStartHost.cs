/*
 * Sets up full application-start tests. The constructor writes a settings file with one user, the
 * hall scene and optional extras into a fresh temporary directory, then starts a room server and a
 * backend on free loopback ports from that file. Build creates the start scene against the
 * backend, Until steps frames until a condition holds, and StartSessionInHall or EnterHall go from
 * the lobby into the hall. Dispose resets the Player, stops both servers and deletes the
 * directory. The settings file is written once in the constructor, so its options must be passed
 * there.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using IxsaRa.Backend;
using IxsaRa.Core;
using IxsaRa.Example;
using IxsaRa.RoomServer;
using IxsaRa.ViewingSetupModule;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace IxsaRa.Tests.AppStart
{
    /// <summary>Backend and room server on free loopback ports, and the start scene built as the example builds it.</summary>
    public sealed class AppStartHost : IDisposable
    {
        /// <summary>
        /// Fixed scene ids, so tests can address the hall and the yard through the backend's scene
        /// URLs.
        /// </summary>
        public const string HallId = "11111111-1111-1111-1111-111111111111";
        public const string YardId = "22222222-2222-2222-2222-222222222222";
        /// <summary>
        /// Length of one stepped frame, 1/60 s, used by Until.
        /// </summary>
        public const float Dt = 1f / 60f;

        public readonly BackendServer Backend;
        public readonly RoomServerHost Rooms;
        public readonly string Dir;
        /// <summary>
        /// Null until Build runs; Until prints its diagnostics only once it is set.
        /// </summary>
        public StartScene Scene;

        /// <summary>autostartScene: the user's database autostart room opens this scene; yard: a second scene "Test Yard" (YardId);
        /// glod: the hall streams two GLoD models, Pipe_1 and Tank_1, with a subgroup "Pipes"; wireUrl: the hall holds an FBGS wire
        /// visualization object fed from this WebSocket address (and one of an unknown type); animation: the hall links the
        /// animation of fixture "Follow" to fixture "Lead"; editHall: changes to the hall's description.</summary>
        public AppStartHost(string autostartScene = null, bool yard = false, bool glod = false, string wireUrl = null, bool animation = false, Action<JsonObject> editHall = null)
        {
            // The Player is reset before anything is created, and Dispose resets it again at the
            // end.
            Player.Reset();
            Dir = Path.Combine(Path.GetTempPath(), "ixsara-appstart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // A new directory for each host keeps repeated runs from sharing files, and the
            // player's data root lies inside it.
            Application.DataRoot = Path.Combine(Dir, "player");
            // Port 0 lets the room server pick a free port; the port it got, Rooms.Port, goes into
            // the autostart room URL and the settings' room server URL.
            Rooms = RoomServerHost.Start(0);
            // The autostart room is null unless autostartScene is given; if it is, the room is
            // auto on this room server and opens that scene.
            var user = new JsonObject
            {
                ["email"] = "tester@example.org", ["password"] = "tester-password", ["username"] = "tester",
                ["envName"] = "Local test", ["envColor"] = "#3366AA", ["groups"] = new JsonArray("default"),
                ["autostartRoom"] = autostartScene == null ? null : new JsonObject { ["id"] = "auto", ["title"] = "Auto", ["url"] = "ws://127.0.0.1:" + Rooms.Port + "/room/auto", ["sceneId"] = autostartScene },
            };
            // The hall description holds its centre, dimensions, lighting with one directional
            // light and a triangle budget; the options below add keys to it.
            var hall = new JsonObject
            {
                ["id"] = HallId, ["sceneName"] = "Test Hall", ["editable"] = false,
                ["sceneCenter"] = new JsonObject { ["x"] = 1, ["y"] = 2, ["z"] = 3 },
                ["sceneDimensions"] = new JsonObject { ["x"] = 10, ["y"] = 4, ["z"] = 6 },
                ["sceneLightingSettings"] = JsonNode.Parse("{\"environmentLightingSource\":0,\"ambientLightColor\":{\"r\":0.5,\"g\":0.25,\"b\":0,\"a\":1},\"ambientLightIntensity\":0.8,\"reflectionIntensity\":3,\"directionalLights\":[{\"name\":\"Sun\",\"eulerAngles\":[50,30,0],\"color\":[1,1,1,1],\"intensity\":1.5,\"shadowType\":1}]}"),
                ["triangleBudgetSettings"] = new JsonObject { ["triangleBudget_Desktop"] = 500000000 },
            };
            if (glod)
            {
                // With glod, the loader URL is the relative glod.json that ServeGlod writes into
                // the hall's scene folder.
                hall["ralbetorLoaderSettings"] = new JsonObject { ["url"] = "glod.json" };
                hall["memoryUsageSettings"] = new JsonObject { ["gpuMemoryPercentageLimit_GLoD_Desktop"] = 0.5 };
                hall["subgroupSettings"] = JsonNode.Parse("{\"subgroups\":[{\"subgroupName\":\"Pipes\",\"prefixes\":[\"Pipe\"]}]}");
                ServeGlod();
            }
            if (wireUrl != null)
                hall["visualizationObjectSettings"] = JsonNode.Parse("{\"visualizationObjects\":[{\"visualizationType\":\"FBGSWire\",\"name\":\"Wire\",\"pos\":{\"x\":1,\"y\":0,\"z\":2},"
                    + "\"handleScale\":0.2,\"divisor\":0.001,\"url\":\"" + wireUrl + "\"},{\"visualizationType\":\"Heatmap\",\"name\":\"Other\"}]}");
            // The backend port is chosen before the backend starts because the animation URL below
            // must already contain it.
            int backendPort = VolumetricVideo.VolumetricFrames.FreePort();
            if (animation)
            {
                Directory.CreateDirectory(Path.Combine(Dir, "data", "content", "hall"));
                File.WriteAllText(Path.Combine(Dir, "data", "content", "hall", "animation.json"), "{\"animationLinks\":[{\"nameLead\":\"Lead\",\"nameFollow\":\"Follow\"}]}");
                // The animation file is written under the data folder's content/hall path, and
                // this URL points at that same path on the backend.
                hall["ralbetorNexusAnimationUrl"] = "http://127.0.0.1:" + backendPort + "/content/hall/animation.json";
            }
            var scenes = new JsonArray(new JsonObject { ["id"] = HallId, ["name"] = "Test Hall", ["group"] = "default", ["description"] = hall });
            if (yard)
                scenes.Add(new JsonObject { ["id"] = YardId, ["name"] = "Test Yard", ["group"] = "default", ["description"] = new JsonObject
                {
                    ["id"] = YardId, ["sceneName"] = "Test Yard", ["editable"] = false,
                    ["sceneCenter"] = new JsonObject { ["x"] = -5, ["y"] = 0, ["z"] = 0 }, ["sceneDimensions"] = new JsonObject { ["x"] = 40, ["y"] = 8, ["z"] = 20 },
                } });
            // editHall runs after the hall and yard are built but before the settings are written,
            // so its changes to the hall reach the backend.
            editHall?.Invoke(hall); // a test adds scene settings (tools, dragging, ...)
            // contentDir names the data folder where ServeGlod and the animation option write
            // their files.
            var settings = new JsonObject
            {
                ["users"] = new JsonArray(user),
                ["scenes"] = scenes,
                ["contentDir"] = "data",
                // the autostart waits for a user configuration whose projection is enabled
                ["appReleases"] = JsonNode.Parse("[{\"app\":\"IxsaRa\",\"platform\":\"windows\",\"version\":\"9.9.9\",\"url\":\"http://127.0.0.1/ixsara-9.9.9.zip\"}]"),
                ["userConfig"] = JsonNode.Parse("{\"projectionDescription\":{\"enabledFlag\":true}}"),
                ["roomServerUrl"] = "ws://127.0.0.1:" + Rooms.Port + "/room/",
            };
            File.WriteAllText(Path.Combine(Dir, "settings.json"), settings.ToJsonString());
            // The backend starts from the finished settings file, so the file is written last.
            Backend = BackendServer.Start(backendPort, Path.Combine(Dir, "settings.json"));
        }

        /// <summary>The hall's GLoD description (with the scene, signed-in) and its data (public content): two objects of one 2x2 quad node each.</summary>
        void ServeGlod()
        {
            string dir = Path.Combine(Dir, "data", "scenes", HallId);
            Directory.CreateDirectory(dir);
            // Both objects share one 2x2 grey PNG texture; each is a 2 m quad centred at x -2 or
            // 2.
            byte[] png = GraphicsContent.ContentFiles.Png(2, 2, (x, y) => new Color32(200, 200, 200, 255));
            var objects = new JsonArray();
            foreach (var (name, id, x) in new[] { ("Pipe_1", 1, -2f), ("Tank_1", 2, 2f) })
            {
                Directory.CreateDirectory(Path.Combine(Dir, "data", "content", "hall"));
                File.WriteAllBytes(Path.Combine(Dir, "data", "content", "hall", name + ".glb"), GraphicsContent.ContentFiles.QuadGlb(2f, new[] { x, 0f, 0f }, new[] { 1f, 1f, 1f, 1f }, png));
                // The object name and x offset are inserted into the JSON text, so each node's
                // bboxCenter matches its quad's position.
                objects.Add(JsonNode.Parse("{\"name\":\"" + name + "\",\"objectId\":" + id + ",\"errorThreshold\":300,\"nodes\":[{\"name\":\"" + name + "_root\",\"url\":\"/content/hall/" + name
                    + ".glb\",\"offset\":0,\"size\":0,\"parent\":-1,\"error\":1,\"bboxCenter\":[" + x + ",0,0],\"bboxSize\":[2,2,0.2],\"triangleCount\":2,\"memoryFootprint\":1000,\"textureMemoryFootprint\":16,\"meshMemoryFootprint\":92}]}"));
            }
            File.WriteAllText(Path.Combine(dir, "glod.json"), new JsonObject { ["objects"] = objects }.ToJsonString());
        }

        /// <summary>device/navigation: the rig the scene's viewing initializer sets up (a desktop one as the example builds it).</summary>
        public StartScene Build(string email = "tester@example.org", string password = "tester-password",
            ViewingSetup.DeviceType device = ViewingSetup.DeviceType.DESKTOP, NavigationSetupType.Type navigation = NavigationSetupType.Type.KEYBOARD_MOUSE)
        {
            // Build passes the backend URL and credentials to StartScene.Build; the device and
            // navigation types are then set on the viewing module initializer before any frame is
            // stepped.
            Scene = StartScene.Build(Backend.BaseUrl, email, password);
            var rig = Scene.ViewingGO.GetComponent<ViewingSetupModuleInitializer>();
            (rig.deviceType, rig.navigationSetupType) = (device, navigation);
            return Scene;
        }

        public bool Until(Func<bool> condition, int frames = 1500)
        {
            // Frames of length Dt are stepped until the condition holds or the frame limit, 1500
            // by default, is reached.
            bool ok = Player.StepUntil(condition, Dt, frames, 2);
            // On failure the log shows the session state, which menus are active, login status,
            // the frame count, and whether each manager singleton is the one this scene built; a
            // false points at a singleton from another scene.
            if (!ok && Scene != null)
                Console.WriteLine("[AppStartHost] condition not met: state " + Scene.State + ", login menu " + Scene.LoginMenu.activeSelf + ", lobby menu " + Scene.LobbyMenu.activeSelf
                    + ", logged in " + Scene.Database.IsLoggedIn() + ", frame " + Time.frameCount
                    + " am " + (ApplicationManager.instance == Scene.ApplicationManager) + " lm " + (LoginManager.instance == Scene.LoginManager) + " sm " + (Core.SceneManager.instance == Scene.SceneManager)
                    + " asc " + (ApplicationStartControl.instance == Scene.StartControl) + " rm " + (RoomManager.instance == Scene.RoomManager) + " um " + (UserManager.instance?.database == Scene.Database));
            return ok;
        }

        /// <summary>
        /// The lobby counts as reached when the state is LOBBY and either the screen lobby menu or
        /// the world-space one is shown.
        /// </summary>
        public bool InLobby() => Scene.State == ApplicationManager.SessionState.LOBBY && (Scene.LobbyMenu.activeSelf || Scene.StartControl.lobbyMenuWorldspace.activeSelf);

        /// <summary>What the user does in the lobby: New session, pick the hall, press Start; then wait for the scene.</summary>
        public void StartSessionInHall()
        {
            // The new session tab is enabled first, the hall's room description is created and
            // selected next, and Start is pressed last.
            Scene.NewSessionTab.EnableTab();
            Scene.StartControl.CreateAndSelectRoomDescription(HallId);
            Scene.StartButton.onClick.Invoke();
        }

        /// <summary>Builds the start scene and goes through login and lobby into the hall, as the example runs it.</summary>
        public StartScene EnterHall(ViewingSetup.DeviceType device = ViewingSetup.DeviceType.DESKTOP, NavigationSetupType.Type navigation = NavigationSetupType.Type.KEYBOARD_MOUSE)
        {
            var s = Build(device: device, navigation: navigation);
            Assert.True(Until(InLobby));
            StartSessionInHall();
            Assert.True(Until(SceneLoaded));
            return s;
        }

        /// <summary>
        /// The scene counts as loaded only when the scene manager reports it loaded and also has an
        /// active scene description.
        /// </summary>
        public bool SceneLoaded() => Scene.SceneManager.IsSceneLoaded && Scene.SceneManager.GetActiveSceneDescription() != null;

        public void Dispose()
        {
            // The Player is reset before the servers stop; an IOException while deleting the
            // temporary directory is caught, so a locked file does not fail the test.
            Player.Reset();
            Backend.Dispose();
            Rooms.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
