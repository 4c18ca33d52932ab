using System.Linq;
using IxsaRa.Core;
using IxsaRa.Tests.AppStart;
using IxsaRa.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IxsaRa.Tests.Tools
{
    [Collection("Engine")]
    public class MenuToolTests
    {
        static GameObject MenuGO(string name) => MenuManager.instance.transform.Cast<Transform>().Select(t => t.gameObject).SingleOrDefault(g => g.name.StartsWith(name));

        static Button Button(GameObject menu, string name) => menu.GetComponentsInChildren<Button>(true).Single(b => b.name == name);

        [Fact]
        public void TheSettingsMenuOpensLockedForItsOwnerAndGoesBackToTheLobby()
        {
            using var rig = new ToolRig();
            var tool = rig.Select<SettingsTool>();
            var menu = MenuGO("UISettingsMenu");
            var board = menu.GetComponentInChildren<UIBoard>();
            Assert.True(rig.Host.Until(() => board.IsLockedByMe()));
            Assert.Equal("Settings\nby <tester>", board.GetText());
            // the desktop binding hovers it in front of the camera
            var cam = rig.Camera.transform;
            Assert.True(Vector3.Distance(cam.position + cam.forward * 0.6f * cam.lossyScale.x, menu.transform.position) < 1e-3f);

            // closing hands back to the default tool
            Button(menu, "NetworkButton_close").onClick.Invoke();
            rig.Step(2);
            Assert.True(menu == null);
            Assert.False(tool.enabled);
            Assert.True(rig.Tool<RayPointerTool>().enabled);

            rig.Select<SettingsTool>();
            Button(MenuGO("UISettingsMenu"), "Button_BackToLobby").onClick.Invoke();
            rig.Step(2);
            Assert.Equal(ApplicationManager.SessionState.LOBBY, ApplicationManager.instance.GetSessionState());
            Assert.Null(MenuGO("UISettingsMenu"));
        }

        [Fact]
        public void TheOwnerFillsTheSceneListAndChoosingAsceneLoadsIt()
        {
            using var rig = new ToolRig(yard: true);
            var tool = rig.Select<SceneSelectionTool>();
            var menu = MenuGO("UISceneSelectionMenu");
            var list = menu.GetComponentInChildren<SceneListView>();
            Assert.True(rig.Host.Until(() => list.GetEntries().Count == 2));
            Assert.Equal(new[] { "Test Hall", "Test Yard" }, list.GetEntries().Select(s => s.name));
            Assert.Equal(AppStartHost.HallId, list.GetSelected().id); // the active scene is selected

            list.slot.transform.GetChild(1).GetComponent<SceneListEntry>().onClick.Invoke();
            Button(menu, "SwitchSceneButton").onClick.Invoke();
            rig.Step(2);
            Assert.True(menu == null);
            Assert.True(rig.Host.Until(() => rig.Host.SceneLoaded() && SceneManager.instance.GetActiveSceneDescription().id == AppStartHost.YardId));
            Assert.False(tool.enabled);
        }
        [Fact]
        public void TheHandGesturesOpenBothMenusInFrontOfTheCameraFacingTheUser()
        {
            using var rig = new ToolRig();
            // the hand bindings the initializers add to a hand controller, here on the pointer that carries the tool menu (a hand gesture calls ActivateTool)
            var settings = rig.Origin.AddComponent<SettingsToolInputBindingsHMDHand>();
            settings.tool = rig.Tool<SettingsTool>();
            var scenes = rig.Origin.AddComponent<SceneSelectionToolInputBindingsHMDHand>();
            scenes.tool = rig.Tool<SceneSelectionTool>();
            var cam = Camera.main.transform;
            cam.rotation = Quaternion.Euler(20, 30, 10); // the head looks down, tilted: the desktop binding's pose would keep the tilt
            rig.Step();
            var facing = Quaternion.LookRotation(cam.forward, Vector3.up);
            Assert.True(Quaternion.Angle(facing, cam.rotation) > 5f);

            settings.ActivateTool(); rig.Step();
            var menu = MenuGO("UISettingsMenu").transform;
            Assert.True(Vector3.Distance(cam.position + cam.forward * 0.6f * cam.lossyScale.x, menu.position) < 1e-3f);
            Assert.True(Quaternion.Angle(facing, menu.rotation) < 0.1f);
            Assert.Equal(0.5f * cam.lossyScale.x, menu.localScale.x, 4);

            scenes.ActivateTool(); rig.Step();
            Assert.Null(MenuGO("UISettingsMenu")); // switching tools closed it
            menu = MenuGO("UISceneSelectionMenu").transform;
            Assert.True(Vector3.Distance(cam.position + cam.forward * 0.6f * Mathf.Max(cam.lossyScale.x, 0.07f), menu.position) < 1e-3f);
            Assert.True(Quaternion.Angle(facing, menu.rotation) < 0.1f);
            Assert.Equal(0.5f * Mathf.Max(cam.lossyScale.x, 0.07f) * 0.003f, menu.localScale.x, 6);
        }
    }
}
