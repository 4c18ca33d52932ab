using IxsaRa.Core;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.Tools
{
    [Collection("Engine")]
    public class LightAndMenuToolTests
    {
        [Fact]
        public void TheFlashlightToggledWithTheMouseLightsWithTheScaledRange()
        {
            using var rig = new ToolRig();
            var tool = rig.Select<FlashlightTool>();
            var light = rig.Origin.GetComponentInChildren<Light>(true);
            rig.Action("MouseButtonLeft").Press(); rig.Step(2); rig.Action("MouseButtonLeft").Release(); rig.Step();
            Assert.True(light.enabled);
            Assert.Equal(tool.range * rig.Origin.transform.lossyScale.x, light.range, 3);
            Assert.Equal(tool.color, light.color);

            rig.Action("MouseButtonLeft").Press(); rig.Step(2); rig.Action("MouseButtonLeft").Release(); rig.Step();
            Assert.False(light.enabled);
        }
    }
}
