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
            // the avatars stay unlit, also when the same layers are set again
            int avatars = 1 << LayerMask.NameToLayer("Avatars");
            Assert.Equal(0, light.cullingMask & avatars);
            tool.SetCullingMask(new System.Collections.Generic.List<string> { "Avatars" });
            Assert.Equal(0, light.cullingMask & avatars);

            rig.Action("MouseButtonLeft").Press(); rig.Step(2); rig.Action("MouseButtonLeft").Release(); rig.Step();
            Assert.False(light.enabled);
        }
    }
}
