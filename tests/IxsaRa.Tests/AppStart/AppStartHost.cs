using System;
using System.IO;
using System.Text.Json.Nodes;
using IxsaRa.Backend;
using IxsaRa.Core;
using IxsaRa.Example;
using IxsaRa.RoomServer;
using UnityEngine;
using UnityEngine.StandIn;

namespace IxsaRa.Tests.AppStart
{
    /// <summary>Backend and room server on free loopback ports, and the start scene built as the example builds it.</summary>
    public sealed class AppStartHost : IDisposable
    {
        public const string HallId = "11111111-1111-1111-1111-111111111111";
        public const float Dt = 1f / 60f;

        public readonly BackendServer Backend;
        public readonly RoomServerHost Rooms;
        public readonly string Dir;
        public StartScene Scene;

        /// <summary>autostartScene: the user's database autostart room opens this scene; editHall: changes to the hall's description.</summary>
        public AppStartHost(string autostartScene = null, Action<JsonObject> editHall = null)
        {
            Player.Reset();
            Dir = Path.Combine(Path.GetTempPath(), "ixsara-appstart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Application.DataRoot = Path.Combine(Dir, "player");
            Rooms = RoomServerHost.Start(0);
            var user = new JsonObject
            {
                ["email"] = "tester@example.org", ["password"] = "tester-password", ["username"] = "tester",
                ["envName"] = "Local test", ["envColor"] = "#3366AA", ["groups"] = new JsonArray("default"),
                ["autostartRoom"] = autostartScene == null ? null : new JsonObject { ["id"] = "auto", ["title"] = "Auto", ["url"] = "ws://127.0.0.1:" + Rooms.Port + "/room/auto", ["sceneId"] = autostartScene },
            };
            var hall = new JsonObject
            {
                ["id"] = HallId, ["sceneName"] = "Test Hall", ["editable"] = false,
                ["sceneCenter"] = new JsonObject { ["x"] = 1, ["y"] = 2, ["z"] = 3 },
                ["sceneDimensions"] = new JsonObject { ["x"] = 10, ["y"] = 4, ["z"] = 6 },
                ["sceneLightingSettings"] = JsonNode.Parse("{\"environmentLightingSource\":0,\"ambientLightColor\":{\"r\":0.5,\"g\":0.25,\"b\":0,\"a\":1},\"ambientLightIntensity\":0.8,\"reflectionIntensity\":3,\"directionalLights\":[{\"name\":\"Sun\",\"eulerAngles\":[50,30,0],\"color\":[1,1,1,1],\"intensity\":1.5,\"shadowType\":1}]}"),
                ["triangleBudgetSettings"] = new JsonObject { ["triangleBudget_Desktop"] = 500000000 },
            };
            editHall?.Invoke(hall); // a test adds scene settings (tools, dragging, ...)
            var settings = new JsonObject
            {
                ["users"] = new JsonArray(user),
                ["scenes"] = new JsonArray(new JsonObject { ["id"] = HallId, ["name"] = "Test Hall", ["group"] = "default", ["description"] = hall }),
                // the autostart waits for a user configuration whose projection is enabled
                ["appReleases"] = JsonNode.Parse("[{\"app\":\"IxsaRa\",\"platform\":\"windows\",\"version\":\"9.9.9\",\"url\":\"http://127.0.0.1/ixsara-9.9.9.zip\"}]"),
                ["userConfig"] = JsonNode.Parse("{\"projectionDescription\":{\"enabledFlag\":true}}"),
                ["roomServerUrl"] = "ws://127.0.0.1:" + Rooms.Port + "/room/",
            };
            File.WriteAllText(Path.Combine(Dir, "settings.json"), settings.ToJsonString());
            Backend = BackendServer.Start(0, Path.Combine(Dir, "settings.json"));
        }

        public StartScene Build(string email = "tester@example.org", string password = "tester-password")
        {
            Scene = StartScene.Build(Backend.BaseUrl, email, password);
            return Scene;
        }

        public bool Until(Func<bool> condition, int frames = 1500)
        {
            bool ok = Player.StepUntil(condition, Dt, frames, 2);
            if (!ok && Scene != null)
                Console.WriteLine("[AppStartHost] condition not met: state " + Scene.State + ", login menu " + Scene.LoginMenu.activeSelf + ", lobby menu " + Scene.LobbyMenu.activeSelf
                    + ", logged in " + Scene.Database.IsLoggedIn() + ", frame " + Time.frameCount
                    + " am " + (ApplicationManager.instance == Scene.ApplicationManager) + " lm " + (LoginManager.instance == Scene.LoginManager) + " sm " + (Core.SceneManager.instance == Scene.SceneManager)
                    + " asc " + (ApplicationStartControl.instance == Scene.StartControl) + " rm " + (RoomManager.instance == Scene.RoomManager) + " um " + (UserManager.instance?.database == Scene.Database));
            return ok;
        }

        public bool InLobby() => Scene.State == ApplicationManager.SessionState.LOBBY && Scene.LobbyMenu.activeSelf;

        /// <summary>What the user does in the lobby: New session, pick the hall, press Start; then wait for the scene.</summary>
        public void StartSessionInHall()
        {
            Scene.NewSessionTab.EnableTab();
            Scene.StartControl.CreateAndSelectRoomDescription(HallId);
            Scene.StartButton.onClick.Invoke();
        }

        public bool SceneLoaded() => Scene.SceneManager.IsSceneLoaded && Scene.SceneManager.GetActiveSceneDescription() != null;

        public void Dispose()
        {
            Player.Reset();
            Backend.Dispose();
            Rooms.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
