using System.Linq;
using IxsaRa.Core;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.Tools
{
    [Collection("Engine")]
    public class ToolFrameworkTests
    {
        [Fact]
        public void EnteringTheSceneInitialisesEveryRegisteredToolOnTheMouseOrigin()
        {
            using var rig = new ToolRig();
            var tools = InteractionSetupInitializer.instance.GetInitializedTools(rig.Origin).Select(t => t.toolName).ToList();
            Assert.Equal(new[] { "RayPointerTool", "MeasurementTool", "ScribbleTool", "FlashlightTool", "SettingsTool", "SceneSelectionTool", "CreateAnnotationTool", "CreateContentFrameTool", "EditTool" }, tools);
            Assert.Contains(InfoDisplayManager.instance.LogLines, l => l == "Init <MeasurementToolInitializer>");
        }

        [Fact]
        public void ASecondSessionKeepsOneSetOfToolsWithOneToolOn()
        {
            using var rig = new ToolRig();
            rig.Host.Scene.ApplicationManager.SetSessionState(ApplicationManager.SessionState.LOBBY);
            Assert.True(rig.Host.Until(rig.Host.InLobby));
            rig.Host.StartSessionInHall();
            Assert.True(rig.Host.Until(rig.Host.SceneLoaded));

            Assert.Single(rig.Origin.GetComponents<MeasurementTool>());
            Assert.Single(rig.Origin.GetComponents<ToolSelectionContextMenu>());
            var tools = InteractionSetupInitializer.instance.GetInitializedTools(rig.Origin);
            Assert.Equal(9, tools.Count);
            Assert.Equal(new[] { "RayPointerTool" }, tools.Where(t => t.enabled).Select(t => t.toolName));
        }

        [Fact]
        public void TheRadialMenuSelectsTheRayPointerToolAndSwitchesToTheChosenTool()
        {
            using var rig = new ToolRig();
            Assert.True(rig.Tool<RayPointerTool>().enabled);
            Assert.False(rig.Tool<MeasurementTool>().enabled);
            var canvas = MenuManager.instance.GetComponentsInChildren<IxsaRa.OldUI.NetworkCanvas>(true).First(c => c.name.EndsWith("_ToolSelectionContextMenu"));
            // centre, the six tools of the scene's list (EditTool left out: the hall is not editable), "Nav"
            Assert.Equal(8, canvas.GetComponentsInChildren<IxsaRa.OldUI.NetworkButton>(true).Length);

            rig.Select<MeasurementTool>();
            Assert.True(rig.Tool<MeasurementTool>().enabled);
            Assert.False(rig.Tool<RayPointerTool>().enabled);
        }
    }
}
