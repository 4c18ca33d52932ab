using System.Linq;
using IxsaRa.Core;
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
            Assert.Contains("RayPointerTool", tools);
            Assert.Contains("MeasurementTool", tools);
            Assert.Contains("ScribbleTool", tools);
            Assert.Contains("FlashlightTool", tools);
            Assert.Contains("SettingsTool", tools);
            Assert.Contains("SceneSelectionTool", tools);
            Assert.Contains(InfoDisplayManager.instance.LogLines, l => l == "Init <MeasurementToolInitializer>");
        }
    }
}
