/*
 * Checks a clipping plane defined in the hall settings on a streamed hall with GLoD. The plane is
 * named Cut and placed under Tank_1 at an offset with a size, and it clips the objects of the
 * Pipes subgroup. The test checks its placement and scale and the clipping keyword and arrays set
 * on a pipe material, while the tank's material stays unclipped. It then checks that moving the
 * plane updates the matrix after a frame, and that hiding the tank turns off both the plane and
 * the clipping.
 */
using System.Linq;
using System.Text.Json.Nodes;
using IxsaRa.Core;
using IxsaRa.GLoD;
using IxsaRa.Tests.AppStart;
using UnityEngine;
using Xunit;

namespace IxsaRa.Tests.AppModules
{
    [Collection("Engine")]
    public class ClippingPlaneTests
    {
        /// <summary>
        /// The second group name is one the hall does not have; the plane is still built and the
        /// Pipes group still clipped.
        /// </summary>
        const string Cut = "{\"clippingPlaneObjects\":[{\"name\":\"Cut\",\"parent\":\"Tank_1\",\"planeVisualizationFlag\":true,\"planeColor\":{\"r\":1,\"g\":0,\"b\":0,\"a\":0.5},"
            + "\"position\":{\"x\":0.5,\"y\":0,\"z\":0},\"rotation\":{\"x\":0,\"y\":90,\"z\":0},\"dimensions\":{\"x\":2,\"y\":3},\"objectList\":[],\"objectGroupList\":[\"Pipes\",\"NoSuchGroup\"],"
            + "\"borderAreaVisualizationFlag\":true,\"borderAreaRange\":0.2,\"borderAreaFalloffFactor\":2}]}";

        [Fact]
        public void ScenePlaneHangsOnItsFixtureClipsTheSubgroupsObjectsAndFollowsTheFixturesVisibility()
        {
            using var host = new AppStartHost(glod: true, editHall: hall => hall["clippingPlaneSettings"] = JsonNode.Parse(Cut));
            var objects = SceneSessionTests.StreamedHall(host);
            // Single throws unless exactly one object has each name.
            GLoDObject pipe = objects.Single(o => o.name == "Pipe_1"), tank = objects.Single(o => o.name == "Tank_1");

            var plane = Object.FindAnyObjectByType<ClippingPlane.ClippingPlane>(); // made by the ClippingPlaneManager from the Resources prefab
            Assert.NotNull(plane);
            // The wait covers the plane being parented and both objects' materials being loaded,
            // since the checks below read them.
            Assert.True(host.Until(() => plane.transform.parent == tank.transform && pipe.GetComponentInChildren<GLBObject>() != null
                && pipe.GetComponentInChildren<GLBObject>().materials?.Length > 0 && tank.GetComponentInChildren<GLBObject>()?.materials?.Length > 0));
            Assert.Equal("Cut", plane.name);
            // The offset of 0.5 on x is applied as a world position relative to the tank.
            Assert.Equal(tank.transform.position + new Vector3(0.5f, 0, 0), plane.transform.position);
            // The dimensions 2 by 3 become the x and y scale, with z kept at 1.
            Assert.Equal(new Vector3(2, 3, 1), plane.transform.localScale);
            Material pipeMaterial = pipe.GetComponentInChildren<GLBObject>().materials[0];
            Assert.True(pipeMaterial.IsKeywordEnabled("RalbeTorGLB_CLIPPING"));
            Assert.Equal(1, pipeMaterial.GetInt("_NumClippingPlanes"));
            // The material holds the plane's world-to-local matrix at index 0, matching its one
            // plane.
            Assert.Equal(plane.transform.worldToLocalMatrix, pipeMaterial.GetMatrixArray("_PlaneMatrices")[0]);
            // The 0.2 range and the falloff factor of 2 from the settings appear as the middle
            // components.
            Assert.Equal(new Vector4(1, 0.2f, 2, 1), pipeMaterial.GetVectorArray("_PlaneVisParameters")[0]); // border area shown
            Assert.False(tank.GetComponentInChildren<GLBObject>().materials[0].IsKeywordEnabled("RalbeTorGLB_CLIPPING")); // not in the plane's list

            plane.transform.position += Vector3.up; // moved: pushed to the clipped objects in LateUpdate
            host.Until(() => false, 1);
            Assert.Equal(plane.transform.worldToLocalMatrix, pipeMaterial.GetMatrixArray("_PlaneMatrices")[0]);

            // Forcing the tank off also turns off the plane hanging on it.
            tank.GetComponent<GLoDObjectVisualizationManager>().SetVisibility(IObjectVisualizationManager.Visibility.ForceOff);
            Assert.False(plane.gameObject.activeSelf);
            Assert.False(pipeMaterial.IsKeywordEnabled("RalbeTorGLB_CLIPPING")); // a disabled plane stops clipping
        }
    }
}
